/*
 * Puts branch stock back when an order service is cancelled, by asking the stock consumption
 * service to reverse what was recorded against that order service id. The work runs under the
 * tenant from the event. Errors are logged with the order service id and rethrown, so the caller
 * still sees the error.
 */
using System.Threading.Tasks;
using Melteria.Inventory.Consumption;
using Melteria.Inventory.DistributedEvents;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Inventory.EventHandlers;

/// <summary>
/// Restores branch stock when an order service is cancelled.
/// </summary>
public class StockReverseOnCancelDistributedEventHandler
    : IDistributedEventHandler<OrderServiceStockReversalEto>, ITransientDependency
{
    private readonly IStockConsumptionService _stockConsumptionService;
    private readonly ICurrentTenant _currentTenant;
    private readonly ILogger<StockReverseOnCancelDistributedEventHandler> _logger;

    public StockReverseOnCancelDistributedEventHandler(
        IStockConsumptionService stockConsumptionService,
        ICurrentTenant currentTenant,
        ILogger<StockReverseOnCancelDistributedEventHandler> logger)
    {
        _stockConsumptionService = stockConsumptionService;
        _currentTenant = currentTenant;
        _logger = logger;
    }

    public async Task HandleEventAsync(OrderServiceStockReversalEto eventData)
    {
        // Reversal records are looked up under the event's tenant, not under whatever tenant the
        // handler would otherwise run in.
        using (_currentTenant.Change(eventData.TenantId))
        {
            try
            {
                await _stockConsumptionService.ReverseByOrderServiceAsync(eventData.OrderServiceId);
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Stock auto-reversal (cancel) failed for order service {OrderServiceId}", eventData.OrderServiceId);
                throw;
            }
        }
    }
}
