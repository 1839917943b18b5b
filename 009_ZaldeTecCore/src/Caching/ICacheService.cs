namespace ZaldeTec.Core.Caching;

/// <summary>
/// Service de cache générique.
/// </summary>
public interface ICacheService
{
    /// <summary>
    /// Récupère une valeur du cache.
    /// </summary>
    /// <typeparam name="T">Type de la donnée stockée.</typeparam>
    /// <param name="key">Clé de cache.</param>
    /// <returns>La valeur si présente, sinon <see cref="CacheValue{T}.Missing"/> (distingue "absent" de "valeur par défaut").</returns>
    CacheValue<T> TryGet<T>(string key);

    /// <summary>
    /// Récupère une clé associé à un cache.
    /// </summary>
    /// <typeparam name="T">Le type de la donnée stockée.</typeparam>
    /// <param name="key">Une clé.</param>
    Task<CacheValue<T>> TryGetAsync<T>(string key, CancellationToken token = default);

    /// <summary>
    /// Récupère une valeur du cache ou la valeur par défaut si la clé n'existe pas.
    /// </summary>
    /// <typeparam name="T">Type de la donnée stockée.</typeparam>
    /// <param name="key">Clé de cache.</param>
    /// <returns>La valeur ou <c>default</c> si non trouvée.</returns>
    Task<T?> GetOrDefaultAsync<T>(string key, CancellationToken token = default);

    /// <summary>
    /// Associe une valeur à une clé donnée dans le cache.
    /// </summary>
    /// <param name="key">La clé sous laquelle l'élément doit être stocké dans le cache.</param>
    /// <typeparam name="T">Le type de la valeur associée à la clé.</typeparam>
    void Set<T>(string key, T value, TimeSpan? duration = null, IEnumerable<string>? tags = null);
    /// <summary>
    /// Associe une valeur à une clé donnée dans le cache.
    /// </summary>
    /// <param name="key">La clé sous laquelle l'élément doit être stocké dans le cache.</param>
    /// <typeparam name="T">Le type de la valeur associée à la clé.</typeparam>
    Task SetAsync<T>(string key, T value, TimeSpan? duration = null, IEnumerable<string>? tags = null, CancellationToken token = default);

    /// <summary>
    /// Supprime une clé du cache.
    /// </summary>
    Task RemoveAsync(string key, CancellationToken token = default);

    /// <summary>
    /// Supprime toutes les entrées ayant au moins l'un de ces tags.
    /// </summary>
    Task RemoveByTagAsync(IEnumerable<string> tags, CancellationToken token = default);

    /// <summary>
    /// Vide complètement le cache.
    /// </summary>
    Task ClearAsync(CancellationToken token = default);
}
