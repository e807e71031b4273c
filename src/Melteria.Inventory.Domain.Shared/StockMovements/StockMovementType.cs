/*
 * Kinds of stock movement; StockConsumptionService writes Issue for consumption and Receipt for
 * its reversal.
 */
namespace Melteria.Inventory.StockMovements;

public enum StockMovementType
{
    Receipt,
    Issue,
    Adjustment,
    Transfer
}
