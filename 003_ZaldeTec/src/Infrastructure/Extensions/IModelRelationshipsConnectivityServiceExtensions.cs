using ZaldeTec.Core.Caching;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Extension class for methods of the <see cref="IModelRelationshipsConnectivityService"/> interface.
/// </summary>
public static class IModelRelationshipsConnectivityServiceExtensions
{
    /// <summary>
    /// <inheritdoc cref="IModelRelationshipsConnectivityService.GetDataSetConnectivityForUserAsync"/>
    /// </summary>
    /// <param name="modelRelationshipsConnectivityService"><see cref="IModelRelationshipsConnectivityService"/>
    /// interface implementation.</param>
    /// <param name="fieldIds">List of DataSetField IDs to test traversal reachability.</param>
    /// <param name="startNodeFieldId">Start traversal entry point DataSetField identifier.</param>
    /// <param name="traceEventsLogger">An instance implement <see cref="ITraceEventsLogger{TLog}"/> interface.</param>
    /// <param name="cToken"><see cref="CancellationToken"/> with cancellation read probability.</param>
    /// <typeparam name="TLog">Type implementing the <see cref="ITraceEventsLog"/> interface.</typeparam>
    /// <returns>The dictionary, containing the EVVIVIO fields IDs values and the indicator this field reachable for user or not.</returns>
    public static async Task<IDictionary<int, bool>> GetDataSetConnectivityForUserAsync<TLog>(
        this IModelRelationshipsConnectivityService modelRelationshipsConnectivityService, IList<int> fieldIds,
        int startNodeFieldId, ITraceEventsLogger<TLog> traceEventsLogger, CancellationToken cToken = default)
        where TLog : ITraceEventsLog
    {
        ArgumentNullException.ThrowIfNull(modelRelationshipsConnectivityService);

        // fieldIds must be non-null, because its Count is read for the scope message before the
        // service is called.
        using var logScope = traceEventsLogger.DeriveTraceEventsLogScope("Checking dataset connectivity", $"Fields count: {fieldIds.Count}");
        // Cancellation is left to the service through cToken. The scope closes when the await
        // completes, faults or is cancelled.
        return await modelRelationshipsConnectivityService.GetDataSetConnectivityForUserAsync(fieldIds, startNodeFieldId, cToken);
    }
}
