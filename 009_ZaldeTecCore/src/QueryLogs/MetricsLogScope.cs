/*
 * Wraps a metrics log in a scope for use with using. Construction starts the log, and the first
 * Dispose stops it and hands it to the logger. Later Dispose calls do nothing.
 */
using System;

namespace ZaldeTec.Core.QueryLogs;

public sealed class MetricsLogScope<TLog> : IDisposable where TLog : IMetricsLog
{
    public TLog MetricsLog { get; }

    private readonly IMetricsLogger<TLog> _metricsLogger;
    private bool _disposed;

    public MetricsLogScope(TLog metricsLog, IMetricsLogger<TLog> metricsLogger)
    {
        _metricsLogger = metricsLogger;
        MetricsLog = metricsLog;
        MetricsLog.StartLog();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        MetricsLog.StopLog();
        _metricsLogger.AddLog(MetricsLog);
        _disposed = true;
    }
}
