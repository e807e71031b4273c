/*
 * One ordered consumable with its quantity, unit cost and optional expected expiry; only the
 * received quantity changes after creation.
 */
namespace Melteria.Inventory.PurchaseOrders;

public class PurchaseOrderLine
{
    public Guid Id { get; private set; }
    public Guid ConsumableId { get; private set; }
    public decimal OrderedQty { get; private set; }
    public decimal ReceivedQty { get; private set; }
    public decimal UnitCost { get; private set; }
    public DateTime? ExpectedExpiry { get; private set; }

    private PurchaseOrderLine()
    {
    }

    public static PurchaseOrderLine Create(Guid id, Guid consumableId, decimal orderedQty, decimal unitCost, DateTime? expectedExpiry) => new()
    {
        Id = id,
        ConsumableId = consumableId,
        OrderedQty = orderedQty,
        UnitCost = unitCost,
        ExpectedExpiry = expectedExpiry
    };

    /// <summary>
    /// Adds without any checks; PurchaseOrderEntity.ReceiveLine validates the quantity before
    /// calling it.
    /// </summary>
    internal void Receive(decimal qty) => ReceivedQty += qty;
}
