/*
 * Contract that computes the low-stock and expiring-lot alert lists separately, each call taking
 * an optional branch filter.
 */
namespace Melteria.Inventory.Alerts;

public interface IInventoryAlertEvaluator
{
    Task<List<LowStockAlertDto>> GetLowStockAsync(Guid? branchFilter);
    Task<List<ExpiringLotAlertDto>> GetExpiringAsync(Guid? branchFilter);
}
