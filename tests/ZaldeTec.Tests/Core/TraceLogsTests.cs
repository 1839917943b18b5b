/*
 * Checks how GetTraceLogItemsStructure nests completed trace entries by their time spans, measured
 * from a given start time.
 */
using System.Collections.Concurrent;
using Xunit;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.QueryLogs.Algorithms;

namespace ZaldeTec.Tests.Core;

public class TraceLogsTests
{
    [Fact]
    public void Steps_inside_another_step_become_its_substeps()
    {
        var start = new DateTime(2024, 1, 1, 12, 0, 0);
        // The entries are added out of time order, and a ConcurrentBag keeps no order anyway, so
        // the order of the result must come from the start times.
        var logs = new ConcurrentBag<TraceEventsLog>
        {
            new CompletedTraceEventsLog("inner", start.AddMilliseconds(10), TimeSpan.FromMilliseconds(20)),
            new CompletedTraceEventsLog("outer", start, TimeSpan.FromMilliseconds(100)),
            new CompletedTraceEventsLog("after", start.AddMilliseconds(150), TimeSpan.FromMilliseconds(5)),
        };

        var roots = TraceLogsAlgorithms.GetTraceLogItemsStructure(logs, start).ToList();

        // inner runs from 10 to 30 ms, inside outer's 0 to 100 ms, so it nests under outer. after
        // starts at 150 ms, past outer's end, so it stays a root with a 150 ms offset.
        Assert.Equal(["outer", "after"], roots.Select(r => r.Reason));
        Assert.Equal("inner", Assert.Single(roots[0].SubTraceLogs).Reason);
        Assert.Equal(TimeSpan.FromMilliseconds(150), roots[1].StartOffset);
    }
}
