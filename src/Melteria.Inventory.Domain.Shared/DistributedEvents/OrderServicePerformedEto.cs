/*
 * Distributed event data carrying the ids that StockConsumptionService.DecrementAsync takes, plus
 * the tenant.
 */
namespace Melteria.Inventory.DistributedEvents;

public class OrderServicePerformedEto
{
    public Guid? TenantId { get; set; }

    public Guid OrderServiceId { get; set; }

    public Guid OrderId { get; set; }

    public Guid ServiceId { get; set; }

    public Guid BranchId { get; set; }
}
