/*
 * Shapes for service bills of materials, each tying a service to consumable quantities. A null
 * BranchId matches the branch-less bill that StockConsumptionService.DecrementAsync falls back to
 * when the branch has no bill of its own.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Inventory.ServiceBoms;

public class ServiceBomDto
{
    public Guid Id { get; set; }
    public Guid ServiceId { get; set; }
    public Guid? BranchId { get; set; }
    public List<BomLineDto> Lines { get; set; } = [];
}

public class BomLineDto
{
    public Guid ConsumableId { get; set; }
    public decimal Quantity { get; set; }
}

public class ServiceBomGetListDto : PagedResultRequestDto
{
    public Guid? ServiceId { get; set; }
}

public class CreateUpdateServiceBomDto
{
    public Guid ServiceId { get; set; }
    public Guid? BranchId { get; set; }
    public List<BomLineDto> Lines { get; set; } = [];
}
