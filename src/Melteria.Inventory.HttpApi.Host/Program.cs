/*
 * Starts the host from InventoryHttpApiHostModule and creates the database schema with
 * EnsureCreatedAsync before initialization. EnsureCreated does nothing when the database already
 * exists, so later model changes are not applied to it.
 */
using Melteria.Inventory;
using Melteria.Inventory.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
await builder.AddApplicationAsync<InventoryHttpApiHostModule>();
var app = builder.Build();

await using (var scope = app.Services.CreateAsyncScope())
{
    await scope.ServiceProvider.GetRequiredService<InventoryDbContext>().Database.EnsureCreatedAsync();
}

await app.InitializeApplicationAsync();
await app.RunAsync();

public partial class Program;
