/*
 * Contract to issue stock for a performed order service, and to undo those issues for one order
 * service or for a whole order.
 */
namespace Melteria.Inventory.Consumption;

public interface IStockConsumptionService
{
    Task DecrementAsync(Guid orderServiceId, Guid orderId, Guid serviceId, Guid branchId);

    Task ReverseByOrderServiceAsync(Guid orderServiceId);

    Task ReverseByOrderAsync(Guid orderId);
}
