namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Result of a query: its data, the query text that was executed and where the data came from.
/// </summary>
public class QueryResult
{
    /// <summary>
    /// Without a query text the result was built in memory; without a state it is Raw (not from a
    /// cache).
    /// </summary>
    public QueryResult(QueryData queryData, string? executedQueryString = null,
        FromCacheState fromCacheState = FromCacheState.Raw)
    {
        QueryData = queryData;
        ExecutedQueryString = executedQueryString;
        FromCache = fromCacheState;
    }

    public QueryData QueryData { get; }

    /// <summary>
    /// Text of the executed query; null when no query ran.
    /// </summary>
    public string? ExecutedQueryString { get; }

    /// <summary>
    /// Whether the data came from a cache or from the data source.
    /// </summary>
    public FromCacheState FromCache { get; }
}
