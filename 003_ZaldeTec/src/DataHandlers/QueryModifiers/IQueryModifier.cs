/*
 * Rewrites SQL query text asynchronously and returns the modified query as a string.
 */
namespace ZaldeTec.DataHandlers.QueryModifiers;

public interface IQueryModifier
{    
    Task<string> ModifyQueryColumnsToStorableDoubleValuesAsync(string query, CancellationToken cToken = default);
}
