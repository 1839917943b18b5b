using ZaldeTec.Core.DTOs.Application;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.QueryConstructors;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Extension class for methods of the <see cref="IDatabaseQueryHandler"/> interface.
/// </summary>
public static class IDatabaseQueryHandlerExtensions
{
    /// <summary>
    /// Compose query constructor depends on data source dbms type.
    /// </summary>
    /// <param name="databaseQueryHandler">Database query handler.</param>
    /// <param name="queryConstructorData">Query constructor filter data.</param>
    /// <param name="traceEventsLogger">An instance implement <see cref="ITraceEventsLogger{TLog}"/> interface.</param>
    /// <typeparam name="TLog">Type implementing the <see cref="ITraceEventsLog"/> interface.</typeparam>
    public static async Task<AbstractQueryConstructor> GetQueryConstructorAsync<TLog>(this IDatabaseQueryHandler databaseQueryHandler,
        QueryConstructorDataDTO queryConstructorData, ITraceEventsLogger<TLog> traceEventsLogger)
        where TLog : ITraceEventsLog
    {
        // Only the handler is checked; queryConstructorData goes to the handler unvalidated.
        ArgumentNullException.ThrowIfNull(databaseQueryHandler);

        // The scope stays open across the await, so its span covers the whole constructor
        // creation, including a failing one.
        using var logScope = traceEventsLogger.DeriveTraceEventsLogScope("Creating query constructor");
        return await databaseQueryHandler.GetQueryConstructorAsync(queryConstructorData);
    }
}
