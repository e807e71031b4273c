/*
 * Event data carrying a tenant and an order-service id, matching the single argument of
 * ReverseByOrderServiceAsync.
 */
namespace Melteria.Inventory.DistributedEvents;

public class OrderServiceStockReversalEto
{
    public Guid? TenantId { get; set; }

    public Guid OrderServiceId { get; set; }
}
