/*
 * Applied movements are in effect; StockConsumptionService marks one Reversed after writing its
 * counter-movement.
 */
namespace Melteria.Inventory.StockMovements;

public enum StockMovementStatus
{
    Applied,
    Reversed
}
