/*
 * A consumable and its quantity, set once through Create with no checks.
 */
namespace Melteria.Inventory.Domain.ServiceBoms;

public class BomLine
{
    public Guid ConsumableId { get; private set; }
    public decimal Quantity { get; private set; }

    private BomLine()
    {
    }

    public static BomLine Create(Guid consumableId, decimal quantity) => new()
    {
        ConsumableId = consumableId,
        Quantity = quantity
    };
}
