/*
 * Arguments for StockMovementEntity.Create, including an optional unit cost, cost value and order
 * links. StockConsumptionService fills every field except Reason and the two cost fields, which it
 * leaves unset.
 */
using Melteria.Inventory.StockMovements;

namespace Melteria.Inventory.Args.StockMovements;

public class CreateStockMovementArgs
{
    public Guid Id { get; set; }
    public Guid ConsumableId { get; set; }
    public Guid? LotId { get; set; }
    public Guid BranchId { get; set; }
    public StockMovementType Type { get; set; }
    public decimal Qty { get; set; }
    public string Reason { get; set; }
    public decimal? UnitCost { get; set; }
    public decimal? CostValue { get; set; }
    public Guid? OrderServiceId { get; set; }
    public Guid? OrderId { get; set; }
    public bool IsAutoDecrement { get; set; }
    public StockMovementStatus Status { get; set; }
}
