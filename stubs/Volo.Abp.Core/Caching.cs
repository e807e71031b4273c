// Stand-in for ABP's typed distributed cache (Volo.Abp.Caching) over Microsoft.Extensions.Caching's
// distributed cache, items stored as JSON.
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;

namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem> where TCacheItem : class
{
    Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null);
}

public class DistributedCache<TCacheItem>(IDistributedCache cache) : IDistributedCache<TCacheItem> where TCacheItem : class
{
    /// <summary>
    /// There is no lock or second lookup in this stub, so concurrent misses each run the factory,
    /// whereas ABP serializes them.
    /// </summary>
    public async Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null)
    {
        var fullKey = $"{typeof(TCacheItem).FullName}:{key}";
        var cached = await cache.GetAsync(fullKey);
        if (cached != null)
            return JsonSerializer.Deserialize<TCacheItem>(cached);
        var item = await factory();
        await cache.SetAsync(fullKey, JsonSerializer.SerializeToUtf8Bytes(item), optionsFactory?.Invoke() ?? new DistributedCacheEntryOptions());
        return item;
    }
}
