/*
 * Transfer shapes for per-branch consumable settings: a read model, a paged filter by branch
 * and/or consumable, and a create/update input whose IsCarried defaults to true, so leaving it out
 * marks the item as carried.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Inventory.BranchConsumables;

public class BranchConsumableDto
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public decimal MinThreshold { get; set; }
    public bool IsCarried { get; set; }
}

public class BranchConsumableGetListDto : PagedResultRequestDto
{
    public Guid? BranchId { get; set; }
    public Guid? ConsumableId { get; set; }
}

public class CreateUpdateBranchConsumableDto
{
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public decimal MinThreshold { get; set; }
    public bool IsCarried { get; set; } = true;
}
