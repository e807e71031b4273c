/*
 * Shapes for branch stock records, which pair a branch id with its display name, plus a paged list
 * filter by text or branch and a create input.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Inventory.BranchStock;

public class BranchStockDto
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
}

public class BranchStockGetListDto : PagedResultRequestDto
{
    public string FilterText { get; set; }
    public Guid? BranchId { get; set; }
}

public class CreateUpdateBranchStockDto
{
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
}
