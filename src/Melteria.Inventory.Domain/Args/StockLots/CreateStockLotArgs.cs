/*
 * Input for StockLotEntity.Create: one lot of a consumable at a branch, with optional expiry,
 * starting on-hand quantity and unit cost.
 */
namespace Melteria.Inventory.Args.StockLots;

public class CreateStockLotArgs
{
    public Guid Id { get; set; }
    public Guid ConsumableId { get; set; }
    public Guid BranchId { get; set; }
    public string LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal OnHandQuantity { get; set; }
    public decimal UnitCost { get; set; }
}
