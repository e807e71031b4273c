/*
 * Shapes for the consumable catalogue: a read model, a paged text filter, and a create/update
 * input carrying SKU, name, category, unit of measure, an optional default supplier and a lead
 * time in days for expiry alerts.
 */
using Volo.Abp.Application.Dtos;

namespace Melteria.Inventory.Consumables;

public class ConsumableDto
{
    public Guid Id { get; set; }
    public string Sku { get; set; }
    public string Name { get; set; }
    public string Category { get; set; }
    public string UoM { get; set; }
    public Guid? DefaultSupplierId { get; set; }
    public int ExpiryAlertLeadDays { get; set; }
}

public class ConsumableGetListDto : PagedResultRequestDto
{
    public string FilterText { get; set; }
}

public class CreateUpdateConsumableDto
{
    public string Sku { get; set; }
    public string Name { get; set; }
    public string Category { get; set; }
    public string UoM { get; set; }
    public Guid? DefaultSupplierId { get; set; }
    public int ExpiryAlertLeadDays { get; set; }
}
