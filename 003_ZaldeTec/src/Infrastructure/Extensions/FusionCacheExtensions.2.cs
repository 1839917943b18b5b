/*
 * Wraps FusionCache GetOrSet in a trace scope that records whether the value came from the cache
 * and which key was used.
 */
using ZaldeTec.Core.QueryLogs;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Infrastructure.Extensions;

public static class FusionCacheExtensions
{
    public static TValue GetOrSetTraced<TValue, TTraceLog>(this IFusionCache cache,
        ITraceEventsLogger<TTraceLog> traceLogger,
        string key, Func<CancellationToken, TValue> factory, FusionCacheEntryOptions options = null, CancellationToken token = default, IEnumerable<string> tags = null)
        where TTraceLog : ITraceEventsLog
    {
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(factory);

        using var scope = traceLogger.DeriveTraceEventsLogScope("Getting cache value");

        // The factory runs only on a miss, so it is the only place that clears this flag. If the
        // flag stays true, GetOrSet returned a cached value.
        var isFromCache = true;

        var toReturn = cache.GetOrSet(
            key, ct =>
            {
                isFromCache = false;
                return factory(token);
            }
            , options, tags, token);

        scope.Log(isFromCache ? "Got from cache" : "Cache miss");
        scope.Log($"Key: '{key}'");

        return toReturn;
    }
}
