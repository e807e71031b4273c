/*
 * Builds an inventory alert summary of low-stock and expiring items, both computed by the injected
 * evaluator for the same branch filter. Any exception becomes a failed ResultDto carrying the
 * exception message instead of propagating.
 */
using FluentResults;
using Melteria.Inventory.BranchScoping;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;

namespace Melteria.Inventory.Alerts;

[Authorize("Inventory.Alerts")]
public class InventoryAlertAppService : ApplicationService, IInventoryAlertAppService
{
    private readonly IInventoryAlertEvaluator _evaluator;

    public InventoryAlertAppService(IInventoryAlertEvaluator evaluator)
        => _evaluator = evaluator;

    public async Task<ResultDto<InventoryAlertsDto>> GetAlertsAsync(GetInventoryAlertsInput input)
    {
        try
        {
            var scopeFilter = await LazyServiceProvider.LazyGetRequiredService<InventoryBranchScope>().GetEffectiveBranchFilterAsync();
            // The caller's effective branch scope wins; input.BranchId is used only when the scope
            // gives null, and a null input is tolerated, leaving the filter null.
            var branchFilter = scopeFilter ?? input?.BranchId;
            var dto = new InventoryAlertsDto
            {
                LowStock = await _evaluator.GetLowStockAsync(branchFilter),
                Expiring = await _evaluator.GetExpiringAsync(branchFilter)
            };
            return Result.Ok(dto).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<InventoryAlertsDto>(ex.Message).ToResultDto();
        }
    }
}
