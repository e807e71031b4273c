/*
 * Data shapes for inventory alerts. The input holds an optional branch id, and the result bundles
 * a low-stock list and an expiring-lot list, both of which start as empty lists rather than null.
 */
namespace Melteria.Inventory.Alerts;

public class InventoryAlertsDto
{
    public List<LowStockAlertDto> LowStock { get; set; } = [];
    public List<ExpiringLotAlertDto> Expiring { get; set; } = [];
}

public class LowStockAlertDto
{
    public Guid? TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public string ConsumableSku { get; set; }
    public string ConsumableName { get; set; }
    public string UoM { get; set; }
    public decimal OnHand { get; set; }
    public decimal MinThreshold { get; set; }
}

/// <summary>
/// One entry per lot: the lot's own id, number, expiry and quantity sit alongside the consumable's
/// identifying fields and unit, so a caller can show it without a further lookup.
/// </summary>
public class ExpiringLotAlertDto
{
    public Guid? TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public string ConsumableSku { get; set; }
    public string ConsumableName { get; set; }
    public string UoM { get; set; }
    public Guid LotId { get; set; }
    public string LotNumber { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int DaysToExpiry { get; set; }
    public decimal OnHandQuantity { get; set; }
}

public class GetInventoryAlertsInput
{
    public Guid? BranchId { get; set; }
}
