using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace ZaldeTec.Core.QueryLogs;

/// <summary>
/// One timed step of a request's trace: why it ran (Reason), when it started, how long it took and
/// any text added on the way. Built like <see cref="MetricsLog"/>, but a second StartLog without a
/// StopLog, or a StopLog without a StartLog, throws, as <see cref="ITraceEventsLog"/> states.
/// </summary>
public class TraceEventsLog : ITraceEventsLog
{
    /// <summary>
    /// A shared log whose scopes time nothing; for code that needs a log but must not trace.
    /// </summary>
    public static TraceEventsLog InstanceDisabled { get; } = new(TraceLevel.Off, nameof(InstanceDisabled)) { IsEnabled = false };

    private readonly Stopwatch _stopwatch = new();
    private StringBuilder? _additionalInfo;

    public TraceEventsLog(string reason) : this(TraceLevel.Verbose, reason)
    {
    }

    public TraceEventsLog(TraceLevel traceLevel, string reason)
    {
        TraceLevel = traceLevel;
        Reason = reason;
    }

    /// <summary>
    /// For a step timed elsewhere: the log is already finished with the given start and duration.
    /// </summary>
    protected TraceEventsLog(string reason, DateTime handlingStartTimestamp, TimeSpan handlingDuration)
        : this(reason)
    {
        HandlingStartTimestamp = handlingStartTimestamp;
        HandlingDuration = handlingDuration;
    }

    public string? Reason { get; }

    public TraceLevel TraceLevel { get; }

    public bool IsEnabled { get; private init; } = true;

    public DateTime? HandlingStartTimestamp { get; private set; }

    public TimeSpan HandlingDuration { get; private set; }

    public string? AdditionalInfo
    {
        get => _additionalInfo?.ToString().TrimEnd();
        set => _additionalInfo = value == null ? null : new StringBuilder(value).AppendLine();
    }

    /// <exception cref="InvalidOperationException">The log is already running.</exception>
    public void StartLog()
    {
        if (_stopwatch.IsRunning)
            throw new InvalidOperationException($"Trace log '{Reason}' is already started.");

        HandlingStartTimestamp ??= DateTime.Now;
        _stopwatch.Start();
    }

    /// <exception cref="InvalidOperationException">The log is not running.</exception>
    public void StopLog()
    {
        if (!_stopwatch.IsRunning)
            throw new InvalidOperationException($"Trace log '{Reason}' is not started.");

        _stopwatch.Stop();
        HandlingDuration = _stopwatch.Elapsed;
    }

    public void AddLogInfo(string additionalInfo)
    {
        if (_additionalInfo == null)
        {
            AdditionalInfo = additionalInfo;
            return;
        }

        _additionalInfo.AppendLine(additionalInfo);
    }

    /// <summary>
    /// Times the calling method. Not attached to a request logger, so the step is not collected.
    /// </summary>
    public static TraceEventsLogScope<TraceEventsLog> StartMethod([CallerMemberName] string methodName = "") =>
        new(new TraceEventsLog(methodName), null);

    /// <summary>
    /// Starts a scope over this log when it is enabled; a disabled log gives a scope that does nothing.
    /// </summary>
    public IDisposable StartScopeWithDefaultAllow() =>
        IsEnabled ? new TraceEventsLogScope<TraceEventsLog>(this, null) : EmptyScope.Instance;

    private sealed class EmptyScope : IDisposable
    {
        public static readonly EmptyScope Instance = new();

        public void Dispose()
        {
        }
    }
}
