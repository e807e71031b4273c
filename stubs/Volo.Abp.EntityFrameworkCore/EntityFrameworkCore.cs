// Stand-in for ABP's EF Core integration (Volo.Abp.EntityFrameworkCore, Volo.Abp.Uow): AbpDbContext fills
// audit and tenant fields, IRepository<TEntity, Guid> over the context, one unit of work (transaction) per scope.
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore
{
    /// <summary>
    /// Unlike ABP's AbpDbContext, this applies no global data filters, so queries do not filter
    /// IMultiTenant entities by the current tenant. It fills only creation time, creator and
    /// tenant, and only on an entity that enters tracking as Added.
    /// </summary>
    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
            ChangeTracker.Tracked += (_, e) => { if (e.Entry.State == EntityState.Added) ApplyConcepts(e.Entry); };
        }

        private void ApplyConcepts(EntityEntry entry)
        {
            if (entry.Entity is CreationAuditedAggregateRoot<Guid> audited)
            {
                if (audited.CreationTime == default)
                    entry.Property(nameof(audited.CreationTime)).CurrentValue = this.GetService<IClock>().Now;
                if (audited.CreatorId == null)
                    entry.Property(nameof(audited.CreatorId)).CurrentValue = this.GetService<ICurrentUser>().Id;
            }
            if (entry.Entity is IMultiTenant { TenantId: null })
                entry.Property(nameof(IMultiTenant.TenantId)).CurrentValue = this.GetService<ICurrentTenant>().Id;
        }
    }

    public class AbpEntityFrameworkCoreModule : AbpModule
    {
    }

    public class EfCoreRepository<TDbContext, TEntity>(UnitOfWork unitOfWork) : IRepository<TEntity, Guid>
        where TDbContext : DbContext
        where TEntity : class, IEntity<Guid>
    {
        private async Task<TDbContext> GetDbContextAsync() => await unitOfWork.GetDbContextAsync<TDbContext>();

        private async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync()).Set<TEntity>();

        public async Task<IQueryable<TEntity>> GetQueryableAsync() => await GetDbSetAsync();

        public async Task<TEntity> FindAsync(Guid id) => await (await GetDbSetAsync()).FirstOrDefaultAsync(e => e.Id == id);

        public async Task<TEntity> GetAsync(Guid id)
            => await FindAsync(id) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
        {
            var dbContext = await GetDbContextAsync();
            await dbContext.Set<TEntity>().AddAsync(entity);
            await SaveAsync(dbContext, autoSave);
            return entity;
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
        {
            var dbContext = await GetDbContextAsync();
            if (dbContext.Entry(entity).State == EntityState.Detached)
                dbContext.Update(entity);
            await SaveAsync(dbContext, autoSave);
            return entity;
        }

        public async Task DeleteAsync(Guid id, bool autoSave = false)
        {
            var entity = await FindAsync(id);
            if (entity != null)
                await DeleteAsync(entity, autoSave);
        }

        public async Task DeleteAsync(TEntity entity, bool autoSave = false)
        {
            var dbContext = await GetDbContextAsync();
            dbContext.Remove(entity);
            await SaveAsync(dbContext, autoSave);
        }

        private static async Task SaveAsync(DbContext dbContext, bool autoSave)
        {
            if (autoSave)
                await dbContext.SaveChangesAsync();
        }
    }
}

namespace Volo.Abp.Uow
{
    public class UnitOfWork(IServiceProvider serviceProvider) : IAsyncDisposable
    {
        private readonly Dictionary<Type, (DbContext DbContext, IDbContextTransaction Transaction)> _dbContexts = new();

        public async Task<TDbContext> GetDbContextAsync<TDbContext>() where TDbContext : DbContext
        {
            if (!_dbContexts.TryGetValue(typeof(TDbContext), out var entry))
            {
                var dbContext = serviceProvider.GetRequiredService<TDbContext>();
                _dbContexts[typeof(TDbContext)] = entry = (dbContext, await dbContext.Database.BeginTransactionAsync());
            }
            return (TDbContext)entry.DbContext;
        }

        public async Task CompleteAsync()
        {
            foreach (var (dbContext, transaction) in _dbContexts.Values)
            {
                await dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            _dbContexts.Clear();
        }

        public async Task RollbackAsync()
        {
            foreach (var (dbContext, transaction) in _dbContexts.Values)
            {
                dbContext.ChangeTracker.Clear();
                await transaction.RollbackAsync();
            }
            await DisposeAsync();
        }

        public async ValueTask DisposeAsync()
        {
            foreach (var (_, transaction) in _dbContexts.Values)
                await transaction.DisposeAsync();
            _dbContexts.Clear();
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpDbContextServiceCollectionExtensions
    {
        /// <summary>
        /// Unlike ABP's version, which takes repository-registration options and adds default
        /// repositories only when AddDefaultRepositories is called, this passes EF Core options
        /// straight to AddDbContext and adds one scoped UnitOfWork. It also registers
        /// IRepository&lt;T, Guid&gt; for each public DbSet property, so entities with other key
        /// types get no repository.
        /// </summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services, Action<DbContextOptionsBuilder> optionsAction)
            where TDbContext : DbContext
        {
            services.AddDbContext<TDbContext>(optionsAction);
            services.AddScoped<UnitOfWork>();
            var entityTypes = typeof(TDbContext).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .Select(p => p.PropertyType.GenericTypeArguments[0]);
            foreach (var entityType in entityTypes)
                services.AddTransient(typeof(IRepository<,>).MakeGenericType(entityType, typeof(Guid)),
                    typeof(Volo.Abp.EntityFrameworkCore.EfCoreRepository<,>).MakeGenericType(typeof(TDbContext), entityType));
            return services;
        }
    }
}
