namespace ZaldeTec.Core.Caching;

public static class ICacheServiceExtensions
{
    public static Task<T?> GetOrSetAsync<T>(
        this ICacheService cache,
        string key,
        Func<CancellationToken, Task<T?>> factory,
        TimeSpan? duration = null,
        IEnumerable<string>? tags = null,
        CancellationToken token = default)
    {
        // Adapts a factory that ignores the entry context to the context-aware overload.
        return cache.GetOrSetAsync(key, (_, ct) => factory(ct), duration, tags, token);
    }

    public static async Task<T?> GetOrSetAsync<T>(
        this ICacheService cache,
        string key,
        Func<ICacheEntryContext, CancellationToken, Task<T?>> factory,
        TimeSpan? duration = null,
        IEnumerable<string>? tags = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(factory);

        // A cache with its own get-or-set handles the whole operation, tags included.
        if (cache is INativeCacheGetOrSetService native)
        {
            return await native.GetOrSetAsync(key, factory, duration, tags, token)
                .ConfigureAwait(false);
        }

        // Lookup and store are separate calls, so concurrent callers missing the same key may each
        // run the factory.
        var cached = await cache.TryGetAsync<T>(key, token).ConfigureAwait(false);
        if (cached.HasValue)
            return cached.Value;

        // A read-only collection of tags is reused as is. Any other sequence is copied once so it
        // is not enumerated again.
        var context = new CacheEntryContext
        {
            Tags = tags as IReadOnlyCollection<string> ?? tags?.ToArray()
        };

        T? value = await factory(context, token).ConfigureAwait(false);
        // A null or default result is stored too, so later lookups hit. The tags come from the
        // context, as the factory left them.
        await cache.SetAsync(key, value, duration, context.Tags, token).ConfigureAwait(false);

        return value;
    }

    /// <summary>
    /// Obtient ou ajoute une valeur dans le cache en utilisant une valeur par défaut.
    /// </summary>
    /// <typeparam name="T">Le type valeur stockée dans l'entrée du cache.</typeparam>
    /// <param name="cache">L'instance du service de cache.</param>
    /// <param name="key">Une clé.</param>
    /// <param name="defaultValue">La valeur par défaut à associer à la clé dans le cache.</param>
    /// <param name="duration">Une durée.</param>
    public static Task<T?> GetOrSetAsync<T>(
        this ICacheService cache,
        string key,
        T? defaultValue,
        TimeSpan? duration = null,
        IEnumerable<string>? tags = null,
        CancellationToken token = default)
    {
        // When the key is missing, defaultValue is stored and returned, the same as a factory that
        // returns it.
        return cache.GetOrSetAsync(key,
            factory: _ => Task.FromResult(defaultValue),
            duration, tags, token);
    }

    private sealed class CacheEntryContext : ICacheEntryContext
    {
        public IReadOnlyCollection<string>? Tags { get; set; }
    }
}
