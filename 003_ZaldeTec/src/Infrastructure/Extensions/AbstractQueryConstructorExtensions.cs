/*
 * Extension that runs a query constructor's common-query build inside a named trace scope taken
 * from the given logger, and returns the resulting QueryBuilder.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryConstructors;

namespace ZaldeTec.Infrastructure.Extensions;

public static class AbstractQueryConstructorExtensions
{
    public static async Task<QueryBuilder> ConstructCommonQueryAsync<TLog>(
        this AbstractQueryConstructor queryConstructor, ITraceEventsLogger<TLog> traceEventsLogger)
        where TLog : ITraceEventsLog
    {
        ArgumentNullException.ThrowIfNull(queryConstructor);
        // The scope is disposed only when the method exits, after the awaited build finishes or
        // throws, so it covers the whole construction.
        using var scope = traceEventsLogger.DeriveTraceEventsLogScope("Constructing common query");
        return await queryConstructor.ConstructCommonQueryAsync();
    }
}
