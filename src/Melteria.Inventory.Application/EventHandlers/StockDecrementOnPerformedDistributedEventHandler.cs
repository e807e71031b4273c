/*
 * Decreases branch stock when an order service is performed, by handing the event's order service,
 * order, service and branch ids to the stock consumption service. The call runs inside the tenant
 * carried by the event. Any failure is logged with the order service id and then rethrown, so the
 * event bus that invoked the handler still sees the error.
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
/// Auto-decrements branch stock when an order service is performed. Runs under the tenant carried
/// by the distributed event, with the branch taken from the event.
/// </summary>
public class StockDecrementOnPerformedDistributedEventHandler
    : IDistributedEventHandler<OrderServicePerformedEto>, ITransientDependency
{
    private readonly IStockConsumptionService _stockConsumptionService;
    private readonly ICurrentTenant _currentTenant;
    private readonly ILogger<StockDecrementOnPerformedDistributedEventHandler> _logger;

    public StockDecrementOnPerformedDistributedEventHandler(
        IStockConsumptionService stockConsumptionService,
        ICurrentTenant currentTenant,
        ILogger<StockDecrementOnPerformedDistributedEventHandler> logger)
    {
        _stockConsumptionService = stockConsumptionService;
        _currentTenant = currentTenant;
        _logger = logger;
    }

    public async Task HandleEventAsync(OrderServicePerformedEto eventData)
    {
        // The tenant scope is undone when the using block ends. This happens on success and when
        // an exception is rethrown.
        using (_currentTenant.Change(eventData.TenantId))
        {
            try
            {
                await _stockConsumptionService.DecrementAsync(
                    eventData.OrderServiceId,
                    eventData.OrderId,
                    eventData.ServiceId,
                    eventData.BranchId);
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Stock auto-decrement failed for order service {OrderServiceId}", eventData.OrderServiceId);
                // A bare throw keeps the original stack trace and passes the failure on to the
                // event bus after it has been logged.
                throw;
            }
        }
    }
}
