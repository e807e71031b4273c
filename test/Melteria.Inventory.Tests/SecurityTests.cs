/*
 * Sends requests through the shared InventoryHost as different users and checks the status codes
 * and error texts that come back. The first test covers authentication, permission checks and a
 * paging limit. The second receives stock in two branches and checks that a user limited to one
 * branch can see and change only that branch.
 */
using System.Net;
using static System.Net.Http.HttpMethod;

namespace Melteria.Inventory.Tests;

[Collection(nameof(InventoryHost))]
public class SecurityTests(InventoryHost host)
{
    [Fact]
    public async Task The_X_User_and_the_permissions_of_his_roles_decide_access()
    {
        // A request with no user and one from an unknown user both get 401, while a known user
        // whose roles lack the permission gets 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(Get, "supplier", user: null)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(Get, "supplier", user: "stranger")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(Get, "supplier", user: "approver")).Status);
        // The order id is random, so getting 403 instead of not-found shows that the permission
        // check runs before the order is looked up.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(Post, $"purchase-order/{Guid.NewGuid()}/approve", user: "clerk")).Status);
        await host.OkAsync(Get, "supplier", "clerk");
        // No user is passed here, and a MaxResultCount of 1001 is refused as a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.SendAsync(Get, "supplier?MaxResultCount=1001")).Status);
    }

    [Fact]
    public async Task A_user_without_the_central_branch_permission_sees_only_his_branch()
    {
        var consumableId = await host.CreateConsumableAsync();
        await host.ReceiveAsync(consumableId, 1, "A-1");
        var lotB = (await host.ReceiveAsync(consumableId, 1, "B-1", branchId: InventoryHost.BranchB)).GetProperty("lotId").GetString();

        // The caller with no user given counts both lots, while the clerk lists only the one in
        // BranchA.
        Assert.Equal(2, (await host.OkAsync(Get, $"stock-lot?ConsumableId={consumableId}")).GetProperty("totalCount").GetInt32());
        var clerkLots = await host.OkAsync(Get, $"stock-lot?ConsumableId={consumableId}", "clerk");
        Assert.Equal(InventoryHost.BranchA, Assert.Single(clerkLots.GetProperty("items").EnumerateArray()).GetProperty("branchId").GetString());
        var clerkMovements = await host.OkAsync(Get, $"stock-movement?ConsumableId={consumableId}", "clerk");
        Assert.Equal(1, clerkMovements.GetProperty("totalCount").GetInt32());
        // To the clerk, a lot in another branch is reported as missing rather than forbidden.
        Assert.Contains("no such an entity", await host.ErrorAsync(Get, $"stock-lot/{lotB}", "clerk"));
        Assert.Equal("The current user is not allowed to do this.",
            await host.ErrorAsync(Post, "stock-count", "clerk", new { branchId = InventoryHost.BranchB, lines = Array.Empty<object>() }));
        Assert.Equal("The current user is not allowed to do this.",
            await host.ErrorAsync(Post, "branch-stock", "clerk", new { branchId = InventoryHost.BranchB, branchName = "North Branch" }));
    }
}
