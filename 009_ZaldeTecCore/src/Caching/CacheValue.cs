/*
 * Wraps a lookup result so a cached null or default still counts as present.
 */
namespace ZaldeTec.Core.Caching;

public readonly record struct CacheValue<T>(bool HasValue, T? Value)
{
    public static CacheValue<T> FromValue(T value) => new(true, value);
    public static CacheValue<T> Missing => new(false, default);
}
