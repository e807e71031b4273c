/*
 * Input for creating a consumable: its Sku, name, category, UoM, an optional default supplier and
 * the lead days for expiry alerts.
 */
namespace Melteria.Inventory.Args.Consumables;

public class CreateConsumableArgs
{
    public Guid Id { get; set; }
    public string Sku { get; set; }
    public string Name { get; set; }
    public string Category { get; set; }
    public string UoM { get; set; }
    public Guid? DefaultSupplierId { get; set; }
    public int ExpiryAlertLeadDays { get; set; }
}
