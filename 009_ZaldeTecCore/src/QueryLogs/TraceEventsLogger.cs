/*
 * Gathers trace events for one HTTP request and writes them as one structured log entry when
 * disposed. Scopes made by CreateTraceEventsLogScope receive this logger, and AddLog puts entries
 * into a bag that several threads can add to at once. When Dispose runs, it stops the
 * total-duration stopwatch. It logs only if an exception was set or collecting was enabled, and
 * the entry holds the built trace steps, the request information and the optional cache counts.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.QueryLogs.Algorithms;
using ZaldeTec.Core.QueryLogs.LogItems;

namespace ZaldeTec.Core.QueryLogs;

public sealed class TraceEventsLogger : IHttpRequestLogger<TraceEventsLog>, ITraceEventsLogger<TraceEventsLog>
{
    /// <summary>
    /// The bag keeps no order, so entries reach GetTraceEventsStructure in no set order, together
    /// with the start timestamp.
    /// </summary>
    private readonly ConcurrentBag<TraceEventsLog> _logs = [];
    private readonly Stopwatch _totalDurationStopWatch = new();

    private const string LOG_MESSAGE_TEMPLATE = "{RequestId} | {Elapsed} | {TraceEventsInfo}";

    private readonly ILogger<TraceEventsLogger> _logger;
    private readonly string _requestId;
    private readonly DateTime _loggingStartTimestamp;
    private bool _isEnableLogging;
    private Exception _exception;
    private bool _disposed;
    private readonly ITraceEventsLoggingConfiguration? _loggingSettings;
    private readonly IFusionCacheStatsProvider? _cacheStatsProvider;

    public LogLevel LogLevel { get; set; } = LogLevel.Information;
    
    public TraceEventsLogger(
        ILogger<TraceEventsLogger> logger,
        TraceEventsLoggerOptions options)
    {
        _logger = logger;
        _requestId = options.RequestId;
        // Local start time that the trace structure algorithm uses as its reference point.
        _loggingStartTimestamp = DateTime.Now;

        _totalDurationStopWatch.Start();
    }

    /// <summary>
    /// The settings decide per entry whether the trace steps are written; the provider adds the
    /// cache entry counts to each entry. Either may be null (not registered): then the steps are
    /// written and no counts are added.
    /// </summary>
    public TraceEventsLogger(
        ILogger<TraceEventsLogger> logger,
        TraceEventsLoggerOptions options,
        ITraceEventsLoggingConfiguration? loggingSettings,
        IFusionCacheStatsProvider? cacheStatsProvider) : this(logger, options)
    {
        _loggingSettings = loggingSettings;
        _cacheStatsProvider = cacheStatsProvider;
    }

    public HttpRequestContext RequestInfo { get; set; }
    public Exception Exception
    {
        get => _exception;
        set
        {
            _exception = value;
            // Setting any exception also raises the level to Error, and Dispose then logs even if
            // collecting was never enabled.
            LogLevel = LogLevel.Error;
        }
    }

    /// <summary>
    /// Gives null when there is no logger, so callers must handle a null scope.
    /// </summary>
    public TraceEventsLogScope<TraceEventsLog> CreateTraceEventsLogScope(string reason, string additionalInfo = null) =>
        _logger != null
            ? new TraceEventsLogScope<TraceEventsLog>(new TraceEventsLog(reason) { AdditionalInfo = additionalInfo }, this)
            : null;

    public void Dispose()
    {
        if (_disposed)
            return;
        
        _totalDurationStopWatch.Stop();
        
        // A successful request that never called EnableCollectingTraceEvents writes nothing here.
        if (Exception is not null || _isEnableLogging)
        {
            if (_logger != null)
            {
                var traceEventsInfo = new HttpRequestDetailsLogItem()
                {
                    TraceEvents = _loggingSettings?.ShouldIncludeTraceEvents() == false ? [] : GetTraceEventsStructure(),
                    RequestInfo = RequestInfo,
                    CacheStats = _cacheStatsProvider?.GetCacheStats()
                };

                _logger.Log(
                    LogLevel,
                    Exception,
                    LOG_MESSAGE_TEMPLATE,
                    _requestId,
                    _totalDurationStopWatch.ElapsedMilliseconds,
                    traceEventsInfo
                );
            }
        }
        
        // Set after the write, so a second Dispose returns early and cannot log the request twice.
        _disposed = true;
    }

    private IEnumerable<TraceLogItem> GetTraceEventsStructure() =>
        TraceLogsAlgorithms.GetTraceLogItemsStructure(_logs, _loggingStartTimestamp);

    /// <summary>
    /// Once set, this stays on for the rest of this logger's life.
    /// </summary>
    public void EnableCollectingTraceEvents() => _isEnableLogging = true;

    /// <summary>
    /// Writes the "Started" entry of the request with its request information and no trace steps.
    /// </summary>
    public void LogStartedRequest() =>
        _logger?.Log(LogLevel.Information, LOG_MESSAGE_TEMPLATE, _requestId, _totalDurationStopWatch.ElapsedMilliseconds,
            new HttpRequestDetailsLogItem { Status = HttpRequestDetailsLogItem.STARTED_STATUS, RequestInfo = RequestInfo });
    
    public sealed class TraceEventsLoggerOptions
    {
        public required string RequestId { get; set; }
    }

    public void AddLog(TraceEventsLog log) => _logs.Add(log);
}
