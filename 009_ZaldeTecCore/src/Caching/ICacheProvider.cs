/*
 * Returns the cache service registered under a given cache name.
 */
namespace ZaldeTec.Core.Caching;

public interface ICacheProvider
{
    ICacheService GetCache(string cacheName);
}
