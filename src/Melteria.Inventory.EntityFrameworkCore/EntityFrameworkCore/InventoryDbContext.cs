/*
 * EF Core context for the inventory aggregates. The child collections of suppliers, service BOMs,
 * stock counts and purchase orders are mapped as owned collections, so they load and save with
 * their aggregate. Collections without an Id of their own get a shadow Guid key, and archived
 * stock lots are filtered out of queries.
 */
using Melteria.Inventory.BranchConsumables;
using Melteria.Inventory.BranchStock;
using Melteria.Inventory.Consumables;
using Melteria.Inventory.Domain.ServiceBoms;
using Melteria.Inventory.PurchaseOrders;
using Melteria.Inventory.StockCounts;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
using Melteria.Inventory.Suppliers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Volo.Abp.EntityFrameworkCore;

namespace Melteria.Inventory.EntityFrameworkCore;

public class InventoryDbContext(DbContextOptions<InventoryDbContext> options) : AbpDbContext<InventoryDbContext>(options)
{
    public DbSet<SupplierEntity> Suppliers { get; set; }
    public DbSet<ConsumableEntity> Consumables { get; set; }
    public DbSet<BranchStockEntity> BranchStocks { get; set; }
    public DbSet<BranchConsumableEntity> BranchConsumables { get; set; }
    public DbSet<ServiceBomEntity> ServiceBoms { get; set; }
    public DbSet<StockLotEntity> StockLots { get; set; }
    public DbSet<StockMovementEntity> StockMovements { get; set; }
    public DbSet<StockCountEntity> StockCounts { get; set; }
    public DbSet<PurchaseOrderEntity> PurchaseOrders { get; set; }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Every decimal property is stored as double, so the database holds values at double
        // precision, about 15 to 17 significant digits.
        configurationBuilder.Properties<decimal>().HaveConversion<double>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Runs first so that AbpDbContext applies its own model configuration before the mappings
        // below.
        base.OnModelCreating(modelBuilder);
        modelBuilder.Entity<SupplierEntity>().OwnsMany(x => x.Attachments, a =>
        {
            WithShadowKey(a);
            // Uses the value object's own SupplierId property as the foreign key instead of a
            // shadow one.
            a.WithOwner().HasForeignKey(x => x.SupplierId);
        });
        modelBuilder.Entity<ServiceBomEntity>().OwnsMany(x => x.Lines, WithShadowKey);
        // Every query on this context skips lots with IsArchived set, unless IgnoreQueryFilters is
        // used.
        modelBuilder.Entity<StockLotEntity>().HasQueryFilter(x => !x.IsArchived);
        // Lines keep the Id set by their Create factory; EF does not generate one.
        modelBuilder.Entity<StockCountEntity>().OwnsMany(x => x.Lines, l => l.Property(x => x.Id).ValueGeneratedNever());
        modelBuilder.Entity<PurchaseOrderEntity>(b =>
        {
            b.OwnsMany(x => x.Lines, l => l.Property(x => x.Id).ValueGeneratedNever());
            b.OwnsMany(x => x.Approvals, WithShadowKey);
            b.OwnsMany(x => x.Attachments, a =>
            {
                WithShadowKey(a);
                a.WithOwner().HasForeignKey(x => x.PurchaseOrderId);
            });
        });
    }

    /// <summary>
    /// Gives an owned type that has no Id property a shadow Guid Id as its key; EF generates the
    /// Guid key values when rows are added.
    /// </summary>
    private static void WithShadowKey<TOwner, TDependent>(OwnedNavigationBuilder<TOwner, TDependent> builder)
        where TOwner : class
        where TDependent : class
    {
        builder.Property<Guid>("Id");
        builder.HasKey("Id");
    }
}
