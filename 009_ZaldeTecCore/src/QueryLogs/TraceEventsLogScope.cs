namespace ZaldeTec.Core.QueryLogs;

/// <summary>
/// Starts the log when created; on Dispose stops it and hands it to the logger (when there is one).
/// </summary>
public sealed class TraceEventsLogScope<TLog> : IDisposable where TLog : ITraceEventsLog
{
    private readonly ITraceEventsLogger<TLog>? _logger;
    private bool _disposed;

    public TraceEventsLogScope(TLog log, ITraceEventsLogger<TLog>? logger)
    {
        TraceEventsLog = log;
        _logger = logger;
        TraceEventsLog.StartLog();
    }

    public TLog TraceEventsLog { get; }

    /// <summary>
    /// Adds a line of information to the step.
    /// </summary>
    public void Log(string info) => TraceEventsLog.AddLogInfo(info);

    /// <summary>
    /// Ends the step now rather than at Dispose; a later Dispose does nothing.
    /// </summary>
    public void Complete() => Dispose();

    public void Dispose()
    {
        if (_disposed)
            return;

        TraceEventsLog.StopLog();
        _logger?.AddLog(TraceEventsLog);
        _disposed = true;
    }
}
