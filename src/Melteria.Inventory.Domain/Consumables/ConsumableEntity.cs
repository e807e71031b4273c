/*
 * Catalogue aggregate for a consumable item. Create sets every field, while Update rewrites name,
 * category, unit, default supplier and expiry lead days but not Sku, so the SKU stays as it was
 * created.
 */
using Melteria.Inventory.Args.Consumables;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Inventory.Consumables;

public class ConsumableEntity : CreationAuditedAggregateRoot<Guid>
{
    public string Sku { get; private set; }
    public string Name { get; private set; }
    public string Category { get; private set; }
    public string UoM { get; private set; }
    public Guid? DefaultSupplierId { get; private set; }
    public int ExpiryAlertLeadDays { get; private set; }

    private ConsumableEntity()
    {
    }

    public static ConsumableEntity Create(CreateConsumableArgs args) => new()
    {
        Id = args.Id,
        Sku = args.Sku,
        Name = args.Name,
        Category = args.Category,
        UoM = args.UoM,
        DefaultSupplierId = args.DefaultSupplierId,
        ExpiryAlertLeadDays = args.ExpiryAlertLeadDays
    };

    /// <summary>
    /// Takes every mutable field at once, so a caller changing one value must pass the current
    /// values of all the others.
    /// </summary>
    public void Update(string name, string category, string uom, Guid? defaultSupplierId, int expiryAlertLeadDays)
    {
        Name = name;
        Category = category;
        UoM = uom;
        DefaultSupplierId = defaultSupplierId;
        ExpiryAlertLeadDays = expiryAlertLeadDays;
    }
}
