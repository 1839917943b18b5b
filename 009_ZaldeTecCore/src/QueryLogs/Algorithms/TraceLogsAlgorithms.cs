using System.Collections.Concurrent;
using ZaldeTec.Core.QueryLogs.LogItems;

namespace ZaldeTec.Core.QueryLogs.Algorithms;

public static class TraceLogsAlgorithms
{
    /// <summary>
    /// Builds the trace tree: a step becomes a child of the latest earlier step whose time span
    /// contains it, otherwise a root. Steps are ordered by start (longer first on equal starts)
    /// and numbered in that order from 1. Steps that never started carry no timing and are left
    /// out.
    /// </summary>
    public static IEnumerable<TraceLogItem> GetTraceLogItemsStructure(ConcurrentBag<TraceEventsLog> logs, DateTime loggingStart)
    {
        var ordered = logs
            .Where(l => l.HandlingStartTimestamp.HasValue)
            .OrderBy(l => l.HandlingStartTimestamp!.Value)
            .ThenByDescending(l => l.HandlingDuration)
            .ToList();

        var roots = new List<TraceLogItem>();
        var open = new Stack<(DateTime End, TraceLogItem Item)>();
        var step = 0;

        foreach (var log in ordered)
        {
            var start = log.HandlingStartTimestamp!.Value;
            var end = start + log.HandlingDuration;

            while (open.Count > 0 && open.Peek().End < end)
            {
                open.Pop();
            }

            var item = new TraceLogItem
            {
                Step = ++step,
                Reason = log.Reason,
                TraceLevel = log.TraceLevel,
                Duration = log.HandlingDuration,
                AdditionalInfo = log.AdditionalInfo,
                StartOffset = start - loggingStart
            };

            if (open.Count == 0)
                roots.Add(item);
            else
                open.Peek().Item.SubTraceLogs.Add(item);

            open.Push((end, item));
        }

        return roots;
    }
}
