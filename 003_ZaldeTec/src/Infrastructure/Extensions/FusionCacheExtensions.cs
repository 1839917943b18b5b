using ZaldeTec.Core.Caching;
using ZaldeTec.Core.QueryLogs;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Расширения для <see cref="ICacheService"/>.
/// </summary>
public static class FusionCacheExtensions
{
    /// <summary>
    /// Obtains an instance of the specified type from the cache, or sets a new instance if it does not already exist.
    /// </summary>
    /// <typeparam name="TValue">The type of the value to retrieve from the cache.</typeparam>
    /// <typeparam name="TTraceLog">The type of the trace log.</typeparam>
    /// <param name="cache">The cache service.</param>
    /// <param name="traceLogger">The trace events logger.</param>
    /// <param name="key">The key of the cache entry.</param>
    /// <param name="factory">The factory function used to create a new instance of the value.</param>
    /// <param name="duration">The duration for which the cache entry should be valid. If null, the default duration from <see cref="ICacheService.DefaultDuration"/> is used.</param>
    /// <param name="token">The cancellation token.</param>
    /// <param name="tags">Optional tags to associate with the cache entry.</param>
    /// <remarks>The value from cache or setted value.</remarks>
    public static async Task<TValue> GetOrSetTracedAsync<TValue, TTraceLog>(this ICacheService cache,
        ITraceEventsLogger<TTraceLog> traceLogger, string key,
        Func<CancellationToken, Task<TValue>> factory, TimeSpan? duration = null, CancellationToken token = default,
        IEnumerable<string> tags = null)
        where TTraceLog : ITraceEventsLog
    {
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(factory);

        using var logScope = traceLogger.DeriveTraceEventsLogScope("Getting cache value");

        bool isFromCache;

        // Captures isFromCache by reference. Its token parameter shadows the outer one, and the
        // cache passes in whichever token it uses.
        async Task<TValue> FactoryForLogger(CancellationToken token)
        {
            isFromCache = false;
            return await factory(token).ConfigureAwait(false);
        }

        // Must be set before the call. The local factory clears it only when the cache actually
        // runs it, so a hit leaves it true.
        isFromCache = true;

        TValue result =
            await cache.GetOrSetAsync(key, FactoryForLogger, duration, tags, token)
                .ConfigureAwait(false);

        // Logged only after the call returns. If the factory throws, neither line is written,
        // though the using still closes the scope.
        logScope.Log(isFromCache ? "Got from cache" : "Cache miss");
        logScope.Log($"Key: '{key}'");

        return result;
    }
}
