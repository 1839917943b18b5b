namespace ZaldeTec.Core.QueryLogs;

public static class TraceEventsLoggerExtensions
{
    /// <summary>
    /// Opens a trace step on the logger: the step is timed until the scope is disposed and is
    /// then collected by the logger.
    /// </summary>
    public static TraceEventsLogScope<TLog> DeriveTraceEventsLogScope<TLog>(this ITraceEventsLogger<TLog>? logger,
        string title, string? additionalInfo = null)
        where TLog : ITraceEventsLog =>
        // Callers whose logger is optional (FormulaGenerator, made without one by the formula routes) call this on
        // null: the step is then timed on a log of level Off that no logger collects.
        logger is null && new TraceEventsLog(System.Diagnostics.TraceLevel.Off, title) { AdditionalInfo = additionalInfo } is TLog log
            ? new TraceEventsLogScope<TLog>(log, null)
            : logger!.CreateTraceEventsLogScope(title, additionalInfo);
}
