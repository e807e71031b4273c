/*
 * Arguments for creating a stock count header with its branch and notes, but no lines.
 */
namespace Melteria.Inventory.Args.StockCounts;

public class CreateStockCountArgs
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string Notes { get; set; }
}
