/*
 * Returns cache statistics as long counts keyed by string, or null.
 */
namespace ZaldeTec.Core.QueryLogs;

public interface IFusionCacheStatsProvider
{
    Dictionary<string, long>? GetCacheStats();
}
