/*
 * Publishes order events to the host and checks the stock movements their handlers write.
 * StockWithBomAsync puts 10 units into a lot and registers two BOMs for one service: a general one
 * using 1 unit and one for this branch using 2. Because the tests expect 2 units per performed
 * service, the branch BOM is the one that applies. The handlers run after publishing, so each test
 * reads movements through MovementsAsync with a condition the list must meet before it asserts.
 */
using System.Text.Json;
using static System.Net.Http.HttpMethod;

namespace Melteria.Inventory.Tests;

[Collection(nameof(InventoryHost))]
public class StockEventTests(InventoryHost host)
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own branch and
    /// service and does not share BOMs or stock with the others.
    /// </summary>
    private readonly string _branchId = Guid.NewGuid().ToString();
    private readonly Guid _serviceId = Guid.NewGuid();

    private async Task<(string ConsumableId, string LotId)> StockWithBomAsync()
    {
        var consumableId = await host.CreateConsumableAsync();
        var lotId = (await host.ReceiveAsync(consumableId, 10, "EV", branchId: _branchId)).GetProperty("lotId").GetString();
        await host.OkAsync(Post, "service-bom", body: new { serviceId = _serviceId, lines = new[] { new { consumableId, quantity = 1m } } });
        await host.OkAsync(Post, "service-bom", body: new { serviceId = _serviceId, branchId = _branchId, lines = new[] { new { consumableId, quantity = 2m } } });
        return (consumableId, lotId);
    }

    private async Task PerformAsync(Guid orderServiceId, Guid orderId)
        => await host.PublishAsync("OrderServicePerformedEto", new { OrderServiceId = orderServiceId, OrderId = orderId, ServiceId = _serviceId, BranchId = _branchId });

    /// <summary>
    /// Passes EventuallyAsync a reader for this consumable's movements and the done condition, so
    /// assertions see the list only once that condition holds.
    /// </summary>
    private Task<JsonElement[]> MovementsAsync(string consumableId, Func<JsonElement[], bool> done)
        => InventoryHost.EventuallyAsync(async () => (await host.OkAsync(Get, $"stock-movement?ConsumableId={consumableId}"))
            .GetProperty("items").EnumerateArray().ToArray(), done);

    /// <summary>
    /// A movement with status 1 is one that has been reversed.
    /// </summary>
    private static int CountReversed(JsonElement[] movements) => movements.Count(m => m.GetProperty("status").GetInt32() == 1);

    [Fact]
    public async Task A_performed_order_service_decrements_stock_by_the_branch_bom()
    {
        var (consumableId, lotId) = await StockWithBomAsync();
        var orderServiceId = Guid.NewGuid();

        await PerformAsync(orderServiceId, Guid.NewGuid());

        // The two movements are the receipt and the automatic issue.
        var movements = await MovementsAsync(consumableId, m => m.Length == 2);
        var issue = movements.Single(m => m.GetProperty("isAutoDecrement").GetBoolean());
        Assert.Equal((2m, orderServiceId.ToString(), lotId), (issue.GetProperty("qty").GetDecimal(), issue.GetProperty("orderServiceId").GetString(), issue.GetProperty("lotId").GetString()));
        // 10 received minus the 2 in the branch BOM leaves 8.
        Assert.Equal(8m, await host.OnHandAsync(lotId));
    }

    [Fact]
    public async Task A_cancelled_order_service_puts_its_stock_back()
    {
        var (consumableId, lotId) = await StockWithBomAsync();
        var orderServiceId = Guid.NewGuid();
        await PerformAsync(orderServiceId, Guid.NewGuid());
        // Waits until the issue exists, so the reversal event has a movement to act on.
        await MovementsAsync(consumableId, m => m.Length == 2);

        await host.PublishAsync("OrderServiceStockReversalEto", new { OrderServiceId = orderServiceId });

        var movements = await MovementsAsync(consumableId, m => CountReversed(m) == 1);
        // Receipt, issue and the movement added by the reversal make three, and the lot is back to
        // 10.
        Assert.Equal(3, movements.Length);
        Assert.Equal(10m, await host.OnHandAsync(lotId));
    }

    [Fact]
    public async Task A_deleted_order_puts_back_the_stock_of_all_its_services()
    {
        var (consumableId, lotId) = await StockWithBomAsync();
        var orderId = Guid.NewGuid();
        await PerformAsync(Guid.NewGuid(), orderId);
        await PerformAsync(Guid.NewGuid(), orderId);
        await MovementsAsync(consumableId, m => m.Length == 3);
        // Two performed services at 2 units each: 10 − 4 = 6.
        Assert.Equal(6m, await host.OnHandAsync(lotId));

        await host.PublishAsync("OrderStockReversalEto", new { OrderId = orderId });

        // One order reversal marks both issues as reversed and brings the lot back to 10.
        await MovementsAsync(consumableId, m => CountReversed(m) == 2);
        Assert.Equal(10m, await host.OnHandAsync(lotId));
    }
}
