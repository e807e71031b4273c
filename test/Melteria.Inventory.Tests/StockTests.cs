/*
 * Exercises the stock endpoints from end to end: receipts, issue by earliest expiry, adjustments,
 * transfers, reversals, lot listing and deletion, stock counts, branch locking during a count, and
 * alerts. Each test creates its own consumable, and most create a fresh branch too, so totals and
 * open counts left by other tests in the shared host do not change the expected numbers. Responses
 * are read as JSON, and Legs turns a returned array of movements into lot and quantity pairs.
 */
using System.Text.Json;
using static System.Net.Http.HttpMethod;

namespace Melteria.Inventory.Tests;

[Collection(nameof(InventoryHost))]
public class StockTests(InventoryHost host)
{
    /// <summary>
    /// lotId can be null, as it is for the leg that covers a shortfall.
    /// </summary>
    private static (string Lot, decimal Qty)[] Legs(JsonElement movements)
        => movements.EnumerateArray().Select(m => (m.GetProperty("lotId").GetString(), m.GetProperty("qty").GetDecimal())).ToArray();

    [Fact]
    public async Task Lots_are_issued_earliest_expiry_first_and_never_go_negative()
    {
        var consumableId = await host.CreateConsumableAsync();
        // The later-expiring lot is received first, so the order of issue has to follow expiry and
        // not the order of receipt.
        var late = (await host.ReceiveAsync(consumableId, 3, "LATE", "2030-06-01")).GetProperty("lotId").GetString();
        var early = (await host.ReceiveAsync(consumableId, 2, "EARLY", "2030-01-01")).GetProperty("lotId").GetString();

        var issued = await host.OkAsync(Post, "stock-movement/issue", body: new { branchId = InventoryHost.BranchA, consumableId, qty = 7 });
        // 7 requested against 5 on hand: EARLY gives its 2, LATE its 3, and the remaining 2 become
        // a leg with no lot, so no lot drops below zero.
        Assert.Equal([(early, 2m), (late, 3m), (null, 2m)], Legs(issued));
        Assert.Equal(0m, await host.OnHandAsync(early));

        // An adjustment to a negative quantity is refused instead of being applied.
        Assert.Equal("Inventory:InsufficientStock", await host.ErrorAsync(Post, "stock-movement/adjust",
            body: new { branchId = InventoryHost.BranchA, consumableId, lotId = late, newQuantity = -1 }));
        Assert.Equal("Inventory:QuantityMustBePositive", await host.ErrorAsync(Post, "stock-movement/receive",
            body: new { branchId = InventoryHost.BranchA, consumableId, lotNumber = "LATE", qty = 0 }));
    }

    [Fact]
    public async Task Adjustments_transfers_and_reversals_move_lot_quantities()
    {
        var consumableId = await host.CreateConsumableAsync();
        var lot = (await host.ReceiveAsync(consumableId, 4, "L1")).GetProperty("lotId").GetString();
        var adjustment = await host.OkAsync(Post, "stock-movement/adjust", body: new { branchId = InventoryHost.BranchA, consumableId, lotId = lot, newQuantity = 10 });
        // The adjustment takes the target quantity, and the movement records the difference: 10 −
        // 4 = 6.
        Assert.Equal(6m, adjustment.GetProperty("qty").GetDecimal());

        var legs = await host.OkAsync(Post, "stock-movement/transfer", body: new
        {
            sourceBranchId = InventoryHost.BranchA, destinationBranchId = InventoryHost.BranchB, consumableId, qty = 4, destinationLotNumber = "T1"
        });
        // The transfer returns two legs, the source branch first and the destination second, which
        // is why legs[1] is read as the destination lot below.
        Assert.Equal([InventoryHost.BranchA, InventoryHost.BranchB], legs.EnumerateArray().Select(l => l.GetProperty("branchId").GetString()));
        // After sending 4 away, the source lot holds 6, so a transfer of 7 is refused.
        Assert.Equal("Inventory:InsufficientStock", await host.ErrorAsync(Post, "stock-movement/transfer", body: new
        {
            sourceBranchId = InventoryHost.BranchA, destinationBranchId = InventoryHost.BranchB, consumableId, qty = 7, destinationLotNumber = "T1"
        }));
        Assert.Equal((6m, 4m), (await host.OnHandAsync(lot), await host.OnHandAsync(legs[1].GetProperty("lotId").GetString())));

        var reversal = await host.OkAsync(Post, "stock-movement/reverse", body: new { movementId = adjustment.GetProperty("id").GetString() });
        // Reversing the +6 adjustment writes −6, which takes the lot from 6 down to 0.
        Assert.Equal(-6m, reversal.GetProperty("qty").GetDecimal());
        Assert.Equal(0m, await host.OnHandAsync(lot));
        Assert.Equal("This stock movement has already been reversed.",
            await host.ErrorAsync(Post, "stock-movement/reverse", body: new { movementId = adjustment.GetProperty("id").GetString() }));
        // A transfer leg cannot be reversed, even though it is a single movement.
        Assert.Equal("Only receipts, issues and adjustments can be reversed.",
            await host.ErrorAsync(Post, "stock-movement/reverse", body: new { movementId = legs[0].GetProperty("id").GetString() }));
        var history = await host.OkAsync(Get, $"stock-movement?ConsumableId={consumableId}&Type=2");
        // Of the five movements (receipt, adjustment, two transfer legs and reversal), two match
        // Type=2.
        Assert.Equal(2, history.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Lots_list_with_consumable_details_and_archive_on_delete()
    {
        var consumableId = await host.CreateConsumableAsync();
        var lot = (await host.ReceiveAsync(consumableId, 2, "ARC")).GetProperty("lotId").GetString();
        var listed = Assert.Single((await host.OkAsync(Get, $"stock-lot?ConsumableId={consumableId}")).GetProperty("items").EnumerateArray());
        // The name and unit come from the consumable, not the lot, so the list joins the two.
        Assert.Equal(("Gloves", "box"), (listed.GetProperty("consumableName").GetString(), listed.GetProperty("uom").GetString()));

        await host.OkAsync(Delete, $"stock-lot/{lot}");
        // After deletion the lot no longer appears in the list.
        Assert.Equal(0, (await host.OkAsync(Get, $"stock-lot?ConsumableId={consumableId}")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task A_stock_count_snapshots_the_system_quantity_and_closes_with_adjustments()
    {
        // A fresh branch keeps this test's open counts from blocking stock moves in branches that
        // other tests use.
        var branchId = Guid.NewGuid().ToString();
        var consumableId = await host.CreateConsumableAsync();
        var lot = (await host.ReceiveAsync(consumableId, 5, "C1", branchId: branchId)).GetProperty("lotId").GetString();
        var count = await host.OkAsync(Post, "stock-count", body: new { branchId, notes = "monthly", lines = new[] { new { consumableId, lotId = lot, countedQty = 5m } } });
        var id = count.GetProperty("id").GetString();
        // The snapshot takes the lot's on-hand quantity of 5 at the moment the count is created.
        Assert.Equal(5m, count.GetProperty("lines")[0].GetProperty("systemQtySnapshot").GetDecimal());

        var updated = await host.OkAsync(Put, $"stock-count/{id}", body: new { branchId, notes = "recount", lines = new[] { new { consumableId, lotId = lot, countedQty = 4m } } });
        // The line id is read from the PUT response, which is the version of the count that
        // set-counted-qty then edits.
        var lineId = updated.GetProperty("lines")[0].GetProperty("id").GetString();
        var counted = await host.OkAsync(Post, $"stock-count/{id}/set-counted-qty", body: new { lineId, countedQty = 3 });
        // Variance is the counted quantity minus the snapshot: 3 − 5 = −2.
        Assert.Equal(-2m, counted.GetProperty("lines")[0].GetProperty("variance").GetDecimal());

        Assert.Equal(1, (await host.OkAsync(Post, $"stock-count/{id}/close")).GetProperty("status").GetInt32());
        // Closing applies the variance as one adjustment, so the lot goes from 5 to 3.
        Assert.Equal(3m, await host.OnHandAsync(lot));
        Assert.Equal(1, (await host.OkAsync(Get, $"stock-movement?ConsumableId={consumableId}&Type=2")).GetProperty("totalCount").GetInt32());
        // Once closed, the count no longer accepts counted quantities.
        Assert.Equal("Inventory:StockCountNotCounting", await host.ErrorAsync(Post, $"stock-count/{id}/set-counted-qty", body: new { lineId, countedQty = 9 }));
        Assert.Equal(1, (await host.OkAsync(Get, $"stock-count?BranchId={branchId}&Status=1")).GetProperty("totalCount").GetInt32());

        var archived = (await host.ReceiveAsync(consumableId, 1, "C2", branchId: branchId)).GetProperty("lotId").GetString();
        var recount = (await host.OkAsync(Post, "stock-count", body: new
        {
            branchId, lines = new[] { new { consumableId, lotId = lot, countedQty = 1m }, new { consumableId, lotId = archived, countedQty = 0m } }
        })).GetProperty("id").GetString();
        // The lot is deleted after the recount refers to it.
        await host.OkAsync(Delete, $"stock-lot/{archived}");
        Assert.Contains("no such an entity", await host.ErrorAsync(Post, $"stock-count/{recount}/close"));
        // The failed close leaves the count at status 0 and the other lot at 3, so no adjustment
        // from the recount was applied.
        Assert.Equal((0, 3m), ((await host.OkAsync(Get, $"stock-count/{recount}")).GetProperty("status").GetInt32(), await host.OnHandAsync(lot)));

        await host.OkAsync(Delete, $"stock-count/{id}");
        Assert.Contains("no such an entity", await host.ErrorAsync(Get, $"stock-count/{id}"));
    }

    [Fact]
    public async Task A_counting_branch_refuses_stock_moves_until_its_count_is_closed()
    {
        var (branchA, branchB) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        var consumableId = await host.CreateConsumableAsync();
        // Even a count with no lines locks its branch.
        var count = await host.OkAsync(Post, "stock-count", body: new { branchId = branchA, lines = Array.Empty<object>() });

        Assert.Equal("Inventory:BranchCountInProgress", await host.ErrorAsync(Post, "stock-movement/receive",
            body: new { branchId = branchA, consumableId, lotNumber = "X", qty = 1 }));
        // A count in one branch does not block receipts in another.
        await host.ReceiveAsync(consumableId, 1, "X", branchId: branchB);

        await host.OkAsync(Post, $"stock-count/{count.GetProperty("id").GetString()}/close");
        // Receipts into the branch work again once its count is closed.
        await host.ReceiveAsync(consumableId, 1, "X", branchId: branchA);
    }

    [Fact]
    public async Task Alerts_report_low_stock_and_lots_expiring_within_the_lead_days()
    {
        var branchId = Guid.NewGuid().ToString();
        var consumableId = await host.CreateConsumableAsync();
        // Sets a minimum of 5 for this consumable in this branch, so the 4 received below counts
        // as low stock.
        await host.OkAsync(Post, "branch-consumable", body: new { branchId, consumableId, minThreshold = 5, isCarried = true });
        // Dates are relative to today, so the lot 10 days out falls inside the warning window and
        // the one 90 days out falls outside it.
        await host.ReceiveAsync(consumableId, 2, "SOON", DateTime.Today.AddDays(10).ToString("yyyy-MM-dd"), branchId);
        await host.ReceiveAsync(consumableId, 2, "LATER", DateTime.Today.AddDays(90).ToString("yyyy-MM-dd"), branchId);

        var alerts = await host.OkAsync(Get, $"inventory-alert/alerts?BranchId={branchId}");
        Assert.Equal(4m, Assert.Single(alerts.GetProperty("lowStock").EnumerateArray()).GetProperty("onHand").GetDecimal());
        var expiring = Assert.Single(alerts.GetProperty("expiring").EnumerateArray());
        // Only SOON is listed, which puts the lead window at no less than 10 days and under 90.
        Assert.Equal(("SOON", 10), (expiring.GetProperty("lotNumber").GetString(), expiring.GetProperty("daysToExpiry").GetInt32()));

        await host.ReceiveAsync(consumableId, 2, "MORE", branchId: branchId);
        // 2 more bring the stock to 6, which is not below the minimum of 5, so the low-stock list
        // is empty.
        Assert.Empty((await host.OkAsync(Get, $"inventory-alert/alerts?BranchId={branchId}")).GetProperty("lowStock").EnumerateArray());
    }
}
