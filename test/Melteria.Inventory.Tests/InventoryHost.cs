/*
 * Starts the Inventory web app in memory for the integration tests and gives them request, broker
 * and polling helpers. ConfigureWebHost points the app at a fresh database file in the temp folder
 * and at an exchange and client name unique to this instance. It also replaces the notification
 * dispatcher with a recording one, so tests can read what was sent. SendAsync builds each api/app/
 * request, and OkAsync and ErrorAsync assert success or failure on top of it. A RabbitMQ broker on
 * localhost is needed for the broker helpers. One instance serves the whole InventoryHost
 * collection, so its database, exchange and recordings last across tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dignite.Abp.Notifications;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;

namespace Melteria.Inventory.Tests;

public class InventoryHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// Tests compare these with the ids the service returns for branches and for the users admin,
    /// clerk and approver, so they must equal those ids.
    /// </summary>
    public const string BranchA = "3a0f0000-0000-0000-0000-00000000000a";
    public const string BranchB = "3a0f0000-0000-0000-0000-00000000000b";
    public const string AdminId = "3a0f0000-0000-0000-0000-000000000001";
    public const string ClerkId = "3a0f0000-0000-0000-0000-000000000002";
    public const string ApproverId = "3a0f0000-0000-0000-0000-000000000003";
    public readonly string ExchangeName = $"MelteriaTests-{Guid.NewGuid():N}";
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"inventory-tests-{Guid.NewGuid():N}.db");

    public RecordingNotificationDispatcher Notifications { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={_databasePath}");
        builder.UseSetting("RabbitMQ:EventBus:ExchangeName", ExchangeName);
        builder.UseSetting("RabbitMQ:EventBus:ClientName", $"{ExchangeName}-inventory");
        // Registered as one singleton instance, so every dispatch in the app lands in the same
        // Notifications list that the tests read.
        builder.ConfigureTestServices(services => services.AddSingleton<INotificationDispatchService>(Notifications));
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string url, string user = "admin", object body = null)
    {
        using var request = new HttpRequestMessage(method, "api/app/" + url);
        // A null user sends no X-User header; when no user is passed, the request goes as admin.
        if (user != null)
            request.Headers.Add("X-User", user);
        if (body != null)
            request.Content = JsonContent.Create(body);
        using var response = await CreateClient().SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement. Clone returns an element that no longer
        // depends on the parsed document.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    public async Task<JsonElement> OkAsync(HttpMethod method, string url, string user = "admin", object body = null)
    {
        var (status, json) = await SendAsync(method, url, user, body);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(json.GetProperty("isSuccess").GetBoolean(), json.ToString());
        // Unwraps value when the body has one, so both ResultDto<T> and plain ResultDto responses
        // can be read.
        return json.TryGetProperty("value", out var value) ? value : json;
    }

    public async Task<string> ErrorAsync(HttpMethod method, string url, string user = "admin", object body = null)
    {
        var (status, json) = await SendAsync(method, url, user, body);
        // Handles two error shapes. A 200 ResultDto with isSuccess false yields its first error
        // message. Any other status is read as an error object and yields its code, such as
        // Inventory:PurchaseOrderNotEditable.
        if (status == HttpStatusCode.OK)
        {
            Assert.False(json.GetProperty("isSuccess").GetBoolean(), json.ToString());
            return json.GetProperty("errors")[0].GetString();
        }
        return json.GetProperty("error").GetProperty("code").GetString();
    }

    public async Task<string> CreateConsumableAsync(string supplierId = null)
        => (await OkAsync(HttpMethod.Post, "consumable", body: new
        {
            sku = Guid.NewGuid().ToString("N")[..8], name = "Gloves", uoM = "box", expiryAlertLeadDays = 30, defaultSupplierId = supplierId
        })).GetProperty("id").GetString();

    public Task<JsonElement> ReceiveAsync(string consumableId, decimal qty, string lotNumber, string expiry = null, string branchId = BranchA)
        => OkAsync(HttpMethod.Post, "stock-movement/receive", body: new { branchId, consumableId, lotNumber, expiryDate = expiry, qty });

    public async Task<decimal> OnHandAsync(string lotId)
        => (await OkAsync(HttpMethod.Get, $"stock-lot/{lotId}")).GetProperty("onHandQuantity").GetDecimal();

    public async Task<IConnection> ConnectBrokerAsync() => await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();

    public async Task PublishAsync(string eventName, object eventData)
    {
        await using var connection = await ConnectBrokerAsync();
        await using var channel = await connection.CreateChannelAsync();
        // The routing key is the event name prefixed with Melteria.Inventory.DistributedEvents,
        // published on this host's exchange.
        await channel.BasicPublishAsync(ExchangeName, "Melteria.Inventory.DistributedEvents." + eventName,
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(eventData)));
    }

    /// <summary>
    /// Checks once, then polls up to 100 more times at 100 ms intervals, about ten seconds, before
    /// asserting the condition.
    /// </summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> probe, Func<T, bool> done)
    {
        var value = await probe();
        for (var i = 0; i < 100 && !done(value); i++)
        {
            await Task.Delay(100);
            value = await probe();
        }
        Assert.True(done(value), $"Condition not met: {value}");
        return value;
    }
}

public class RecordingNotificationDispatcher : INotificationDispatchService
{
    public List<(string Name, object UserId, Dictionary<string, string> Placeholders)> Sent { get; } = [];

    public Task DispatchAsync(string notificationName, NotificationData data)
    {
        // The lock serializes concurrent adds. Indexing Properties with UserId throws if a
        // dispatch carries no UserId.
        lock (Sent)
            Sent.Add((notificationName, data.Properties["UserId"], data.Placeholders));
        return Task.CompletedTask;
    }
}

/// <summary>
/// Binds every test class that names this collection to one shared InventoryHost; xUnit does not
/// run tests in the same collection in parallel.
/// </summary>
[CollectionDefinition(nameof(InventoryHost))]
public class InventoryHostCollection : ICollectionFixture<InventoryHost>;
