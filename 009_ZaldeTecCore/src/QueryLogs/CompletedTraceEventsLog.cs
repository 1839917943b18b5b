namespace ZaldeTec.Core.QueryLogs;

/// <summary>
/// A trace step that was timed elsewhere (for example an EF Core command): start and duration are
/// given, so it is added to the logger without StartLog/StopLog.
/// </summary>
public sealed class CompletedTraceEventsLog : TraceEventsLog
{
    /// <param name="timeToReaderDuration">When set, noted in AdditionalInfo as the time until the
    /// reader was returned.</param>
    public CompletedTraceEventsLog(string reason, DateTime handlingStartTimestamp, TimeSpan handlingDuration,
        TimeSpan? timeToReaderDuration = null)
        : base(reason, handlingStartTimestamp, handlingDuration)
    {
        if (timeToReaderDuration is { } toReader)
        {
            AddLogInfo($"Time to reader: {Math.Round(toReader.TotalMilliseconds)} ms");
        }
    }
}
