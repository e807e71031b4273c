/*
 * One counted item, a consumable with an optional lot, keeping the system quantity taken at
 * creation next to the counted one; only the counted quantity changes later.
 */
namespace Melteria.Inventory.StockCounts;

public class StockCountLine
{
    public Guid Id { get; private set; }
    public Guid ConsumableId { get; private set; }
    public Guid? LotId { get; private set; }
    public decimal SystemQtySnapshot { get; private set; }
    public decimal CountedQty { get; private set; }
    /// <summary>
    /// Counted minus snapshot, so a negative value means fewer were counted than recorded: a
    /// snapshot of 12 and a count of 9 give -3.
    /// </summary>
    public decimal Variance => CountedQty - SystemQtySnapshot;

    private StockCountLine()
    {
    }

    public static StockCountLine Create(Guid id, Guid consumableId, Guid? lotId, decimal systemQtySnapshot, decimal countedQty) => new()
    {
        Id = id,
        ConsumableId = consumableId,
        LotId = lotId,
        SystemQtySnapshot = systemQtySnapshot,
        CountedQty = countedQty
    };

    internal void SetCountedQty(decimal countedQty) => CountedQty = countedQty;
}
