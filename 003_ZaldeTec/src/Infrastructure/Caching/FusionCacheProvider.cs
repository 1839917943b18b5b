/*
 * Hands out one ICacheService per cache name, wrapping the named FusionCache from the injected
 * provider and reusing that wrapper for later calls.
 */
using System.Collections.Concurrent;
using ZaldeTec.Core.Caching;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Infrastructure.Caching;

/// <summary>
/// Class <c>FusionCacheProvider</c>
/// </summary>
public sealed class FusionCacheProvider : ICacheProvider
{
	private readonly IFusionCacheProvider fusionCacheProvider;
	private readonly ConcurrentDictionary<string, ICacheService> _caches;

	/// <summary>
	/// Construtor de <c>FusionCacheProvider</c>.
	/// </summary>
	public FusionCacheProvider(IFusionCacheProvider fusionCacheProvider)
	{
		this.fusionCacheProvider = fusionCacheProvider;
        _caches = [];
	}

	/// <inheritdoc />
	public ICacheService GetCache(string cacheName)
	{
		// Under contention GetOrAdd may build extra wrappers, but all callers get the single
		// stored one for that name.
		return _caches.GetOrAdd(cacheName, name => new FusionCacheService(fusionCacheProvider.GetCache(name)));
	}
}
