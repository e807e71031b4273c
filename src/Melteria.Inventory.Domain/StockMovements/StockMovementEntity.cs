/*
 * Records one quantity movement of a consumable, with an optional lot, at a branch. Create copies
 * every value from the args unchecked, so CostValue is stored as given rather than derived from
 * Qty and UnitCost. MarkReversed is the only later change, and it links the movement that reverses
 * this one.
 */
using Melteria.Inventory.Args.StockMovements;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Inventory.StockMovements;

public class StockMovementEntity : CreationAuditedAggregateRoot<Guid>
{
    public Guid ConsumableId { get; private set; }
    public Guid? LotId { get; private set; }
    public Guid BranchId { get; private set; }
    public StockMovementType Type { get; private set; }
    public decimal Qty { get; private set; }
    public string Reason { get; private set; }
    public decimal? UnitCost { get; private set; }
    public decimal? CostValue { get; private set; }
    public Guid? OrderServiceId { get; private set; }
    public Guid? OrderId { get; private set; }
    public bool IsAutoDecrement { get; private set; }
    public StockMovementStatus Status { get; private set; }
    public Guid? ReversedByMovementId { get; private set; }

    private StockMovementEntity()
    {
    }

    public static StockMovementEntity Create(CreateStockMovementArgs args) => new()
    {
        Id = args.Id,
        ConsumableId = args.ConsumableId,
        LotId = args.LotId,
        BranchId = args.BranchId,
        Type = args.Type,
        Qty = args.Qty,
        Reason = args.Reason,
        UnitCost = args.UnitCost,
        CostValue = args.CostValue,
        OrderServiceId = args.OrderServiceId,
        OrderId = args.OrderId,
        IsAutoDecrement = args.IsAutoDecrement,
        Status = args.Status
    };

    /// <summary>
    /// No status check: a second call sets Reversed again and replaces the stored reversal id.
    /// </summary>
    public void MarkReversed(Guid reversalId)
    {
        Status = StockMovementStatus.Reversed;
        ReversedByMovementId = reversalId;
    }
}
