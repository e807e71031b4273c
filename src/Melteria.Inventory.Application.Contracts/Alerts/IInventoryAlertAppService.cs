/*
 * Contract for fetching low-stock and expiring-lot alerts together, optionally narrowed to one
 * branch.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.Alerts;

public interface IInventoryAlertAppService : IApplicationService
{
    Task<ResultDto<InventoryAlertsDto>> GetAlertsAsync(GetInventoryAlertsInput input);
}
