/*
 * Disposable collector of trace logs with a settable level and exception. It creates scopes by
 * reason, enables collection and adds logs.
 */
using Microsoft.Extensions.Logging;

namespace ZaldeTec.Core.QueryLogs;

public interface ITraceEventsLogger<TLog> : IDisposable where TLog : ITraceEventsLog
{
    LogLevel LogLevel { get; set; }
    Exception? Exception { get; set; }

    TraceEventsLogScope<TLog> CreateTraceEventsLogScope(string reason, string additionalInfo = null);
    void EnableCollectingTraceEvents();
    void AddLog(TLog log);
}
