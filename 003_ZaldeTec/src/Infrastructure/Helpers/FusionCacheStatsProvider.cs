/*
 * Counts the live keys in each tracked FusionCache instance by listening to cache events. The
 * constructor subscribes to each tracked cache's Set, Remove, Expire, memory Eviction and Clear
 * events. Their handlers add keys to, or drop keys from, a per-instance key set, and GetCacheStats
 * reports the size of each set. The counts reflect only events raised after construction.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Infrastructure.Extensions.StartupExtensions;
using System.Collections.Concurrent;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Infrastructure.Helpers;

/// <summary>
/// FusionCache 캐시 통계 제공자.
/// 개별 캐시별 entry count를 추적하고 스냅샷을 반환.
/// </summary>
public sealed class FusionCacheStatsProvider : IFusionCacheStatsProvider
{
    /// <summary>
    /// 캐시 인스턴스명 → 해당 인스턴스의 라이브 키 집합.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _cacheKeysByInstance = new(StringComparer.Ordinal);

    public FusionCacheStatsProvider(IFusionCacheProvider cacheProvider)
    {
        foreach (var cacheName in IServiceCollectionExtensions.TrackedFusionCacheNames)
        {
            var cache = cacheProvider.GetCache(cacheName);
            // Keys the stats by the cache's reported name, falling back to the requested name when
            // that is blank, so every handler below closes over the same string.
            var cacheInstanceName = string.IsNullOrWhiteSpace(cache.CacheName) ? cacheName : cache.CacheName;
            var events = cache.Events;

            // If two tracked names resolve to the same instance name, TryAdd keeps the first set
            // and the handlers of both caches share it.
            _cacheKeysByInstance.TryAdd(cacheInstanceName, new ConcurrentDictionary<string, byte>(StringComparer.Ordinal));

            events.Set += (_, e) => HandleSet(cacheInstanceName, e.Key);
            events.Remove += (_, e) => HandleRemove(cacheInstanceName, e.Key);
            events.Expire += (_, e) => HandleRemove(cacheInstanceName, e.Key);
            events.Memory.Eviction += (_, e) => HandleRemove(cacheInstanceName, e.Key);
            events.Clear += (_, _) => HandleClear(cacheInstanceName);
        }
    }

    public Dictionary<string, long>? GetCacheStats()
    {
        // Returns null rather than an empty map when no cache instance is tracked.
        if (_cacheKeysByInstance.Count == 0)
        {
            return null;
        }

        var result = new Dictionary<string, long>(StringComparer.Ordinal);

        foreach (var (key, keys) in _cacheKeysByInstance)
        {
            result[key] = keys.Count;
        }

        return result;
    }

    private void HandleSet(string cacheInstanceName, string? key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        // The inner dictionary works as a set and its byte value is unused, so setting key "a"
        // twice still counts as 1.
        _cacheKeysByInstance
            .GetOrAdd(cacheInstanceName, _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal))
            .TryAdd(key, 0);
    }

    private void HandleRemove(string cacheInstanceName, string? key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        if (_cacheKeysByInstance.TryGetValue(cacheInstanceName, out var keys))
        {
            // TryRemove ignores keys that are absent, so a key reported by both Expire and
            // Eviction is dropped once without error.
            keys.TryRemove(key, out _);
        }
    }

    private void HandleClear(string cacheInstanceName)
    {
        if (_cacheKeysByInstance.TryGetValue(cacheInstanceName, out var keys))
        {
            keys.Clear();
        }
    }
}
