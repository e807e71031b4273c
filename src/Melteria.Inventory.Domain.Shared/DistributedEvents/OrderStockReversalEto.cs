/*
 * Event data carrying a tenant and an order id, matching the single argument of
 * ReverseByOrderAsync.
 */
namespace Melteria.Inventory.DistributedEvents;

public class OrderStockReversalEto
{
    public Guid? TenantId { get; set; }

    public Guid OrderId { get; set; }
}
