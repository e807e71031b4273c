/*
 * Integration tests of the supplier, consumable, branch-stock, branch-consumable and service-bom
 * endpoints, run against the shared InventoryHost. All the tests share one database. Each test
 * therefore creates its own records under a random tag, sku or Guid and filters its list queries
 * by it, so totals count only its own rows. Requests run as admin unless a user is passed.
 * Deletions are checked through a later not-found error or a zero total.
 */
using System.Text.Json;
using static System.Net.Http.HttpMethod;

namespace Melteria.Inventory.Tests;

[Collection(nameof(InventoryHost))]
public class CatalogTests(InventoryHost host)
{
    /// <summary>
    /// Reads the name of each item on a paged result, so a filtered list can be compared as an
    /// exact sequence.
    /// </summary>
    private static IEnumerable<string> Names(JsonElement page) => page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("name").GetString());

    [Fact]
    public async Task Suppliers_are_listed_looked_up_edited_with_attachments_and_deleted()
    {
        // Six hex characters of a fresh Guid make these supplier names unique to this run, so
        // FilterText matches only the two suppliers created here.
        var tag = Guid.NewGuid().ToString("N")[..6];
        var active = (await host.OkAsync(Post, "supplier", body: new { name = $"Active {tag}", phone = "555", isActive = true })).GetProperty("id").GetString();
        await host.OkAsync(Post, "supplier", body: new { name = $"Dormant {tag}", isActive = false });

        // Both suppliers match the tag although one is inactive; adding OnlyActive narrows the
        // list to the active one.
        Assert.Equal(2, (await host.OkAsync(Get, $"supplier?FilterText={tag}")).GetProperty("totalCount").GetInt32());
        Assert.Equal([$"Active {tag}"], Names(await host.OkAsync(Get, $"supplier?FilterText={tag}&OnlyActive=true")));
        // The lookup is not filtered by the tag and holds other tests' suppliers, so only
        // membership is checked: the active supplier appears and the inactive one does not.
        var lookup = await host.OkAsync(Get, "supplier/lookup");
        Assert.Contains($"Active {tag}", lookup.EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        Assert.DoesNotContain($"Dormant {tag}", lookup.EnumerateArray().Select(x => x.GetProperty("name").GetString()));

        var updated = await host.OkAsync(Put, $"supplier/{active}", body: new { name = $"Renamed {tag}", leadTimeDays = 4, isActive = true });
        Assert.Equal(4, updated.GetProperty("leadTimeDays").GetInt32());
        var fileId = Guid.NewGuid();
        // Attachments are added and removed by fileId, and each call returns the supplier with its
        // current attachment list.
        var attached = await host.OkAsync(Post, $"supplier/{active}/attachment", body: new { fileId, fileName = "terms.pdf" });
        Assert.Equal("terms.pdf", attached.GetProperty("attachments")[0].GetProperty("fileName").GetString());
        Assert.Empty((await host.OkAsync(Delete, $"supplier/{active}/attachment?fileId={fileId}")).GetProperty("attachments").EnumerateArray());
        Assert.Equal($"Renamed {tag}", (await host.OkAsync(Get, $"supplier/{active}")).GetProperty("name").GetString());

        await host.OkAsync(Delete, $"supplier/{active}");
        // Once deleted, the supplier can no longer be fetched, and the error text must contain
        // this phrase.
        Assert.Contains("no such an entity", await host.ErrorAsync(Get, $"supplier/{active}"));
    }

    [Fact]
    public async Task Consumables_are_created_listed_updated_and_deleted()
    {
        // CreateConsumableAsync generates a random eight-character sku, so filtering by it finds
        // exactly this consumable.
        var id = await host.CreateConsumableAsync();
        var sku = (await host.OkAsync(Get, $"consumable/{id}")).GetProperty("sku").GetString();
        Assert.Equal(1, (await host.OkAsync(Get, $"consumable?FilterText={sku}")).GetProperty("totalCount").GetInt32());

        // The update resends the same sku and changes the name, UoM and lead days, which are
        // checked together as one tuple.
        var updated = await host.OkAsync(Put, $"consumable/{id}", body: new { sku, name = "Nitrile gloves", uoM = "pair", expiryAlertLeadDays = 7 });
        Assert.Equal(("Nitrile gloves", "pair", 7), (updated.GetProperty("name").GetString(), updated.GetProperty("uoM").GetString(), updated.GetProperty("expiryAlertLeadDays").GetInt32()));

        await host.OkAsync(Delete, $"consumable/{id}");
        Assert.Equal(0, (await host.OkAsync(Get, $"consumable?FilterText={sku}")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Branch_stock_is_created_listed_and_deleted()
    {
        var branchId = Guid.NewGuid();
        var id = (await host.OkAsync(Post, "branch-stock", body: new { branchId, branchName = "Harbour" })).GetProperty("id").GetString();
        Assert.Equal("Harbour", (await host.OkAsync(Get, $"branch-stock/{id}")).GetProperty("branchName").GetString());
        Assert.Equal(["Harbour"], (await host.OkAsync(Get, $"branch-stock?BranchId={branchId}")).GetProperty("items").EnumerateArray().Select(x => x.GetProperty("branchName").GetString()));
        // The clerk gets the same not-found error for a record that admin can read. Branch stock
        // on this arbitrary branch is therefore reported to the clerk as missing.
        Assert.Contains("no such an entity", await host.ErrorAsync(Get, $"branch-stock/{id}", "clerk"));

        await host.OkAsync(Delete, $"branch-stock/{id}");
        Assert.Equal(0, (await host.OkAsync(Get, $"branch-stock?BranchId={branchId}")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Branch_consumables_keep_their_threshold_settings()
    {
        var consumableId = await host.CreateConsumableAsync();
        // Created by the clerk on BranchA with threshold 5 and carried; the update below changes
        // both fields.
        var id = (await host.OkAsync(Post, "branch-consumable", "clerk", new { branchId = InventoryHost.BranchA, consumableId, minThreshold = 5, isCarried = true })).GetProperty("id").GetString();

        var updated = await host.OkAsync(Put, $"branch-consumable/{id}", "clerk", new { branchId = InventoryHost.BranchA, consumableId, minThreshold = 8, isCarried = false });
        Assert.Equal((8m, false), (updated.GetProperty("minThreshold").GetDecimal(), updated.GetProperty("isCarried").GetBoolean()));
        // Read back as admin, which confirms the stored value and not just the update response.
        Assert.Equal(8m, (await host.OkAsync(Get, $"branch-consumable/{id}")).GetProperty("minThreshold").GetDecimal());
        Assert.Equal(1, (await host.OkAsync(Get, $"branch-consumable?ConsumableId={consumableId}", "clerk")).GetProperty("totalCount").GetInt32());

        await host.OkAsync(Delete, $"branch-consumable/{id}", "clerk");
        Assert.Equal(0, (await host.OkAsync(Get, $"branch-consumable?ConsumableId={consumableId}")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Service_boms_replace_their_lines()
    {
        var (serviceId, first, second) = (Guid.NewGuid(), await host.CreateConsumableAsync(), await host.CreateConsumableAsync());
        var id = (await host.OkAsync(Post, "service-bom", body: new { serviceId, lines = new[] { new { consumableId = first, quantity = 2 } } })).GetProperty("id").GetString();

        // The update's line list replaces the original lines. Afterwards the first consumable has
        // quantity 1 instead of 2, and the second consumable appears with 1.5.
        await host.OkAsync(Put, $"service-bom/{id}", body: new { serviceId, lines = new[] { new { consumableId = second, quantity = 1.5m }, new { consumableId = first, quantity = 1m } } });
        // Sorting by quantity keeps the comparison independent of the order in which the service
        // returns the lines.
        var lines = (await host.OkAsync(Get, $"service-bom/{id}")).GetProperty("lines").EnumerateArray()
            .Select(l => (l.GetProperty("consumableId").GetString(), l.GetProperty("quantity").GetDecimal())).OrderBy(l => l.Item2);
        Assert.Equal([(first, 1m), (second, 1.5m)], lines);
        Assert.Equal(1, (await host.OkAsync(Get, $"service-bom?ServiceId={serviceId}")).GetProperty("totalCount").GetInt32());

        await host.OkAsync(Delete, $"service-bom/{id}");
        Assert.Equal(0, (await host.OkAsync(Get, $"service-bom?ServiceId={serviceId}")).GetProperty("totalCount").GetInt32());
    }
}
