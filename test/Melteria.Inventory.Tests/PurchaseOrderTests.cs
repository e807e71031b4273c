/*
 * Integration tests of the purchase-order workflow: editing, attachments, listing, closing, orders
 * from a low-stock alert, approver choice and visibility, approval by several approvers, partial
 * receipts and rejection. CreateOrderAsync gives each test a fresh supplier and a consumable
 * defaulting to that supplier. It also creates a clerk's BranchA order for 10 units at 2.5.
 * Outcomes are read from the numeric status, recorded notifications, error codes and, for
 * receipts, a message taken from the host's exchange.
 */
using System.Text.Json;
using RabbitMQ.Client;
using static System.Net.Http.HttpMethod;

namespace Melteria.Inventory.Tests;

[Collection(nameof(InventoryHost))]
public class PurchaseOrderTests(InventoryHost host)
{
    private async Task<(string SupplierId, string ConsumableId, JsonElement Order)> CreateOrderAsync()
    {
        var supplierId = (await host.OkAsync(Post, "supplier", body: new { name = "MedCo", isActive = true })).GetProperty("id").GetString();
        var consumableId = await host.CreateConsumableAsync(supplierId);
        var order = await host.OkAsync(Post, "purchase-order", "clerk", new
        {
            branchId = InventoryHost.BranchA, supplierId, lines = new[] { new { consumableId, orderedQty = 10m, unitCost = 2.5m } }
        });
        return (supplierId, consumableId, order);
    }

    private static int Status(JsonElement order) => order.GetProperty("status").GetInt32();

    [Fact]
    public async Task Purchase_orders_are_edited_listed_closed_and_deleted()
    {
        var (supplierId, consumableId, order) = await CreateOrderAsync();
        var id = order.GetProperty("id").GetString();
        // The order response carries the resolved names: BranchA comes back as Central Branch and
        // the supplier as MedCo.
        Assert.Equal(("Central Branch", "MedCo"), (order.GetProperty("branchName").GetString(), order.GetProperty("supplierName").GetString()));

        // An order that has not been submitted can be updated, and the new line quantity 3
        // replaces 10.
        var updated = await host.OkAsync(Put, $"purchase-order/{id}", "clerk", new
        {
            branchId = InventoryHost.BranchA, supplierId, notes = "urgent", lines = new[] { new { consumableId, orderedQty = 3m, unitCost = 1m } }
        });
        Assert.Equal(3m, updated.GetProperty("lines")[0].GetProperty("orderedQty").GetDecimal());
        var fileId = Guid.NewGuid();
        await host.OkAsync(Post, $"purchase-order/{id}/attachment", "clerk", new { fileId, fileName = "quote.pdf" });
        Assert.Empty((await host.OkAsync(Delete, $"purchase-order/{id}/attachment?fileId={fileId}", "clerk")).GetProperty("attachments").EnumerateArray());
        Assert.Equal(1, (await host.OkAsync(Get, $"purchase-order?SupplierId={supplierId}", "clerk")).GetProperty("totalCount").GetInt32());
        // Closing an order that was never submitted is allowed and gives status 6.
        Assert.Equal(6, Status(await host.OkAsync(Post, $"purchase-order/{id}/close", "clerk")));

        // An order made from a low-stock alert takes the consumable's default supplier, and its
        // first line uses the suggested quantity as the ordered quantity.
        var fromAlert = await host.OkAsync(Post, "purchase-order/from-low-stock", "clerk", new { branchId = InventoryHost.BranchA, consumableId, suggestedQty = 7m });
        Assert.Equal((supplierId, 7m), (fromAlert.GetProperty("supplierId").GetString(), fromAlert.GetProperty("lines")[0].GetProperty("orderedQty").GetDecimal()));
        await host.OkAsync(Delete, $"purchase-order/{fromAlert.GetProperty("id").GetString()}", "clerk");
        Assert.Contains("no such an entity", await host.ErrorAsync(Get, $"purchase-order/{fromAlert.GetProperty("id").GetString()}"));

        // Admin's BranchB order, which has no lines, is hidden from the approver until the
        // approver is assigned through submit-for-approval. After that, the same GET succeeds.
        var north = (await host.OkAsync(Post, "purchase-order", body: new { branchId = InventoryHost.BranchB, supplierId, lines = Array.Empty<object>() })).GetProperty("id").GetString();
        Assert.Contains("no such an entity", await host.ErrorAsync(Get, $"purchase-order/{north}", "approver"));
        await host.OkAsync(Post, $"purchase-order/{north}/submit-for-approval", body: new { approverUserIds = new[] { InventoryHost.ApproverId } });
        await host.OkAsync(Get, $"purchase-order/{north}", "approver");
    }

    [Fact]
    public async Task Eligible_approvers_are_the_users_granted_approval_except_the_caller()
    {
        var forClerk = await host.OkAsync(Get, "purchase-order/eligible-approvers", "clerk");
        // For the clerk, both users allowed to approve are listed as a name followed by the user
        // name in parentheses. Admin is left out of its own list, which leaves only the approver.
        Assert.Equal(["Ada Admin (admin)", "Alma Approver (approver)"], forClerk.EnumerateArray().Select(a => a.GetProperty("name").GetString()));
        var forAdmin = await host.OkAsync(Get, "purchase-order/eligible-approvers");
        Assert.Equal([InventoryHost.ApproverId], forAdmin.EnumerateArray().Select(a => a.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task Approval_by_every_assigned_approver_then_receipt_within_the_ordered_quantity()
    {
        var (_, _, order) = await CreateOrderAsync();
        var id = order.GetProperty("id").GetString();
        var lineId = order.GetProperty("lines")[0].GetProperty("id").GetString();
        // Cleared because the recorded notifications are shared with other tests.
        host.Notifications.Sent.Clear();

        // The clerk lacks approval rights, so choosing the clerk as an approver fails with this
        // message.
        Assert.Equal("One or more selected approvers are not allowed to approve purchase orders.",
            await host.ErrorAsync(Post, $"purchase-order/{id}/submit-for-approval", "clerk", new { approverUserIds = new[] { InventoryHost.ClerkId } }));
        var submitted = await host.OkAsync(Post, $"purchase-order/{id}/submit-for-approval", "clerk",
            new { approverUserIds = new[] { InventoryHost.ApproverId, InventoryHost.AdminId } });
        // Submission gives status 1 and sends one approval-required notification to each assigned
        // approver, in the order they were given.
        Assert.Equal(1, Status(submitted));
        Assert.Equal([InventoryHost.ApproverId, InventoryHost.AdminId], host.Notifications.Sent
            .Where(n => n.Name == "InventoryPurchaseOrderApprovalRequired").Select(n => n.UserId.ToString()));
        // Once submitted, the order can no longer be updated.
        Assert.Equal("Inventory:PurchaseOrderNotEditable", await host.ErrorAsync(Put, $"purchase-order/{id}", "clerk",
            new { branchId = InventoryHost.BranchA, supplierId = order.GetProperty("supplierId").GetString(), lines = Array.Empty<object>() }));

        var seenByApprover = await host.OkAsync(Get, $"purchase-order/{id}", "approver");
        Assert.True(seenByApprover.GetProperty("canCurrentUserApprove").GetBoolean());
        Assert.Equal(["Ada Admin", "Alma Approver"], seenByApprover.GetProperty("approvals").EnumerateArray().Select(a => a.GetProperty("approverName").GetString()).Order());
        // Every assignee must approve. After the approver's vote the status stays 1, a repeat vote
        // by the same user is refused, and receiving is still blocked. Admin's vote then gives
        // status 2 and notifies the creator, the clerk, with the supplier name.
        Assert.Equal(1, Status(await host.OkAsync(Post, $"purchase-order/{id}/approve", "approver")));
        Assert.Equal("Inventory:PurchaseOrderNotAnAssignedApprover", await host.ErrorAsync(Post, $"purchase-order/{id}/approve", "approver"));
        Assert.Equal("Inventory:PurchaseOrderNotReceivable", await host.ErrorAsync(Post, $"purchase-order/{id}/receive-line", "clerk", new { lineId, qty = 1m }));
        Assert.Equal(2, Status(await host.OkAsync(Post, $"purchase-order/{id}/approve")));
        Assert.Equal((InventoryHost.ClerkId, "MedCo"), host.Notifications.Sent.Where(n => n.Name == "InventoryPurchaseOrderApproved")
            .Select(n => (n.UserId.ToString(), n.Placeholders["SupplierName"])).Single());

        await using var connection = await host.ConnectBrokerAsync();
        await using var channel = await connection.CreateChannelAsync();
        // The server-named queue is bound before the receipts, so the event they publish is
        // captured for this test.
        var queue = (await channel.QueueDeclareAsync()).QueueName;
        await channel.QueueBindAsync(queue, host.ExchangeName, "Melteria.Inventory.DistributedEvents.PurchaseOrderReceivedEto");

        // 11 exceeds the 10 ordered and is refused. Receiving 4 and then 6 fills the line exactly:
        // the partial receipt gives status 4, and the full one gives status 5 with receivedQty 10.
        Assert.Equal("Inventory:PurchaseOrderInvalidReceiveQty", await host.ErrorAsync(Post, $"purchase-order/{id}/receive-line", "clerk", new { lineId, qty = 11m }));
        Assert.Equal(4, Status(await host.OkAsync(Post, $"purchase-order/{id}/receive-line", "clerk", new { lineId, qty = 4m, lotNumber = $"PO-{id}" })));
        var received = await host.OkAsync(Post, $"purchase-order/{id}/receive-line", "clerk", new { lineId, qty = 6m, lotNumber = $"PO-{id}" });
        Assert.Equal((5, 10m), (Status(received), received.GetProperty("lines")[0].GetProperty("receivedQty").GetDecimal()));

        // Polls the queue with auto-acknowledge until the received event arrives, then checks its
        // order id, amount and supplier name.
        var message = await InventoryHost.EventuallyAsync(() => channel.BasicGetAsync(queue, true), m => m != null);
        var eto = JsonDocument.Parse(message.Body).RootElement;
        Assert.Equal((id, 10m, "MedCo"), (eto.GetProperty("purchaseOrderId").GetString(), eto.GetProperty("amount").GetDecimal(), eto.GetProperty("supplierName").GetString()));
    }

    [Fact]
    public async Task A_rejected_order_notifies_its_creator_and_can_be_edited_again()
    {
        var (supplierId, consumableId, order) = await CreateOrderAsync();
        var id = order.GetProperty("id").GetString();
        await host.OkAsync(Post, $"purchase-order/{id}/submit-for-approval", "clerk", new { approverUserIds = new[] { InventoryHost.ApproverId } });
        // Cleared after submission, so the only notification left is the one the rejection sends.
        host.Notifications.Sent.Clear();

        var rejected = await host.OkAsync(Post, $"purchase-order/{id}/reject", "approver", new { reason = "too pricey" });
        // Rejection gives status 3, keeps the reason as lastRejectionReason and notifies the
        // creator, the clerk, with the reason as a placeholder.
        Assert.Equal((3, "too pricey"), (Status(rejected), rejected.GetProperty("lastRejectionReason").GetString()));
        var notification = Assert.Single(host.Notifications.Sent);
        Assert.Equal(("InventoryPurchaseOrderRejected", InventoryHost.ClerkId, "too pricey"), (notification.Name, notification.UserId.ToString(), notification.Placeholders["Reason"]));

        // A rejected order can be edited again. After the edit it is no longer pending approval,
        // so the approver cannot approve it.
        await host.OkAsync(Put, $"purchase-order/{id}", "clerk", new { branchId = InventoryHost.BranchA, supplierId, lines = new[] { new { consumableId, orderedQty = 2m, unitCost = 1m } } });
        Assert.Equal("Inventory:PurchaseOrderNotPendingApproval", await host.ErrorAsync(Post, $"purchase-order/{id}/approve", "approver"));
    }
}
