namespace ZaldeTec.Core.QueryLogs;

public static class TraceEventsLoggerExtensions
{
    /// <summary>
    /// Opens a trace step on the logger: the step is timed until the scope is disposed and is
    /// then collected by the logger.
    /// </summary>
    public static TraceEventsLogScope<TLog> DeriveTraceEventsLogScope<TLog>(this ITraceEventsLogger<TLog> logger,
        string title, string? additionalInfo = null)
        where TLog : ITraceEventsLog =>
        logger.CreateTraceEventsLogScope(title, additionalInfo);
}
