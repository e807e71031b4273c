// Stand-in for ABP's repository contract (Volo.Abp.Ddd.Domain): only the members this project calls.
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.Domain.Repositories;

public interface IRepository<TEntity, TKey>
    where TEntity : class, IEntity<TKey>
{
    Task<IQueryable<TEntity>> GetQueryableAsync();

    Task<TEntity> GetAsync(TKey id);

    Task<TEntity> FindAsync(TKey id);

    Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);

    Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);

    Task DeleteAsync(TKey id, bool autoSave = false);

    Task DeleteAsync(TEntity entity, bool autoSave = false);
}
