/*
 * NLog target registered as "trace" that records each log message as an event on the current
 * Activity.
 */
using System.Diagnostics;
using NLog;
using NLog.Targets;

namespace ZaldeTec.Services;

[Target("trace")]
public class SpanEventTarget : TargetWithLayout
{
    protected override void Write(LogEventInfo logEvent)
    {
        var span = Activity.Current;
        // With no ambient activity the message is dropped.
        if (span == null)
        {
            return;
        }

        span.AddEvent(new ActivityEvent(logEvent.Message));
    }
}
