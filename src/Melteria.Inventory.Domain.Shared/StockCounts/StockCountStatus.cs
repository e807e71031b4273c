/*
 * The two states of a stock count: open for counting, or closed.
 */
namespace Melteria.Inventory.StockCounts;

public enum StockCountStatus
{
    Counting,
    Closed
}
