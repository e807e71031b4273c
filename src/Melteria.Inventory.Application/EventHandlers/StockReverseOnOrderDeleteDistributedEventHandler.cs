/*
 * Puts branch stock back when a whole order is deleted. The reversal is keyed by order id alone,
 * not by single order services. The call runs under the event's tenant. Failures are logged with
 * the order id and rethrown.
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
/// Restores branch stock when an order is deleted.
/// </summary>
public class StockReverseOnOrderDeleteDistributedEventHandler
    : IDistributedEventHandler<OrderStockReversalEto>, ITransientDependency
{
    private readonly IStockConsumptionService _stockConsumptionService;
    private readonly ICurrentTenant _currentTenant;
    private readonly ILogger<StockReverseOnOrderDeleteDistributedEventHandler> _logger;

    public StockReverseOnOrderDeleteDistributedEventHandler(
        IStockConsumptionService stockConsumptionService,
        ICurrentTenant currentTenant,
        ILogger<StockReverseOnOrderDeleteDistributedEventHandler> logger)
    {
        _stockConsumptionService = stockConsumptionService;
        _currentTenant = currentTenant;
        _logger = logger;
    }

    public async Task HandleEventAsync(OrderStockReversalEto eventData)
    {
        using (_currentTenant.Change(eventData.TenantId))
        {
            try
            {
                // Only the order id is passed, so the consumption service must find every
                // consumption belonging to that order by itself.
                await _stockConsumptionService.ReverseByOrderAsync(eventData.OrderId);
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Stock auto-reversal (order delete) failed for order {OrderId}", eventData.OrderId);
                throw;
            }
        }
    }
}
