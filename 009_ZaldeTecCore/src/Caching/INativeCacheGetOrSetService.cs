/*
 * Caches implementing this get-or-set are called directly by the GetOrSetAsync extension, skipping
 * its TryGet-then-Set fallback.
 */
namespace ZaldeTec.Core.Caching;

public interface INativeCacheGetOrSetService
{
    Task<T?> GetOrSetAsync<T>(
        string key,
        Func<ICacheEntryContext, CancellationToken, Task<T?>> factory,
        TimeSpan? duration = null,
        IEnumerable<string>? tags = null,
        CancellationToken token = default);
}
