/*
 * Adapts an IFusionCache to the app's cache interfaces, forwarding each call to the inner cache
 * and turning its MaybeValue results into CacheValue. An optional duration becomes per-entry
 * options through GetOptions. GetOrSetAsync passes the app's factory its own context and copies
 * the tags left on it to FusionCache's context, so tags chosen inside the factory go with the
 * result.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Caching;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Infrastructure.Caching;

/// <summary>
/// Class <c>FusionCacheService</c>
/// </summary>
public sealed class FusionCacheService : ICacheService, INativeCacheGetOrSetService
{
	private readonly IFusionCache _inner;

	/// <summary>
	/// Construtor de <c>FusionCacheService</c>.
	/// </summary>
	public FusionCacheService(IFusionCache fusionCache)
	{
		this._inner = fusionCache;
	}

	/// <inheritdoc />
	public CacheValue<T> TryGet<T>(string key)
	{
		var r = _inner.TryGet<T>(key);
		// HasValue tells a missing key apart from a cached default such as null or 0, which the
		// caller then gets as FromValue.
		if (!r.HasValue)
		{
			return CacheValue<T>.Missing;
		}
		return CacheValue<T>.FromValue(r.Value);
	}

	/// <inheritdoc />
	public async Task<CacheValue<T>> TryGetAsync<T>(string key, CancellationToken token = default)
	{
		MaybeValue<T> result = await _inner
			.TryGetAsync<T>(key, token: token)
			.ConfigureAwait(false);

		return result.HasValue
			? CacheValue<T>.FromValue(result.Value)
			: CacheValue<T>.Missing;
	}

	/// <inheritdoc />
	public async Task<T?> GetOrDefaultAsync<T>(string key, CancellationToken token = default)
	{
		return await _inner.GetOrDefaultAsync<T>(key, token: token).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public async Task SetAsync<T>(string key, T value, TimeSpan? duration = default, IEnumerable<string>? tags = null, CancellationToken token = default)
	{
		await _inner.SetAsync(key, value, options: GetOptions(duration), tags: tags, token: token).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public void Set<T>(string key, T value, TimeSpan? duration = default, IEnumerable<string>? tags = null)
	{
		_inner.Set(key, value, options: GetOptions(duration), tags: tags);
	}

	/// <inheritdoc />
	public async Task RemoveAsync(string key, CancellationToken token = default)
	{
		await _inner.RemoveAsync(key, token: token).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public async Task RemoveByTagAsync(IEnumerable<string> tags, CancellationToken token = default)
	{
		await _inner.RemoveByTagAsync(tags, token: token).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public async Task ClearAsync(CancellationToken token = default)
	{
		await _inner.ClearAsync(token: token).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public async Task<T> GetOrSetAsync<T>(string key, Func<ICacheEntryContext, CancellationToken, Task<T>> factory, TimeSpan? duration = null, IEnumerable<string>? tags = null, CancellationToken token = default)
	{
		// Tags are kept as an IReadOnlyCollection so they can be enumerated more than once: the
		// argument is reused when it already is one and copied otherwise, and null stays null.
		CacheEntryContext context = new()
		{
			Tags = tags as IReadOnlyCollection<string> ?? tags?.ToArray(),
		};

		return await _inner.GetOrSetAsync<T>(key, factory: async (fusionContext, ct) =>
		{
			var value = await factory(context, ct).ConfigureAwait(false);

			// Copies whatever Tags the factory left on the shared context, including a replaced
			// collection, onto FusionCache's context, so changes the factory makes to the tags
			// reach the inner cache.
			fusionContext.Tags = context.Tags?.ToArray();
			return value;
		}, options: GetOptions(duration), tags: context.Tags, token: token).ConfigureAwait(false);
	}

	/// <summary>
	/// A value such as 5 minutes yields entry options with that duration, while null yields null
	/// options and leaves the duration to the inner cache.
	/// </summary>
	private static FusionCacheEntryOptions? GetOptions(TimeSpan? duration)
		=> duration.HasValue is true ? new FusionCacheEntryOptions(duration!.Value) : null;

	private sealed class CacheEntryContext : ICacheEntryContext
	{
		public IReadOnlyCollection<string>? Tags { get; set; }
	}
}
