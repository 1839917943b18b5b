/*
 * Times one unit of work. StartLog starts a stopwatch and StopLog stores its elapsed time.
 * Free-text notes accumulate line by line in a buffer.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace ZaldeTec.Core.QueryLogs;

public sealed class MetricsLog : IMetricsLog
{
    private StringBuilder? _additionalInfo;

    private Stopwatch Stopwatch { get; }

    public string? Purpose { get; }
    public DateTime? HandlingStartTimestamp { get; private set; }
    public TimeSpan HandlingDuration { get; private set; }

    public string? AdditionalInfo
    {
        // Trailing newlines are trimmed, so the text has no final line break. Setting null clears
        // the buffer.
        get => _additionalInfo?.ToString().TrimEnd();
        set
        {
            if (value == null)
            {
                _additionalInfo = null;
                return;
            }

            _additionalInfo = new StringBuilder(value);
            _additionalInfo.Append(Environment.NewLine);
        }
    }

    public MetricsLog(string purpose)
    {
        Purpose = purpose;
        Stopwatch = new Stopwatch();
    }

    public void StartLog()
    {
        Stopwatch.Start();
        // A second Start resumes the stopwatch, so HandlingDuration sums every start-stop span
        // while the timestamp keeps the first start.
        HandlingStartTimestamp ??= DateTime.Now;
    }

    public void StopLog()
    {
        Stopwatch.Stop();
        HandlingDuration = Stopwatch.Elapsed;
    }


    public void AddLogInfo(string info)
    {
        if (AdditionalInfo == null)
        {
            AdditionalInfo = info;
            return;
        }

        _additionalInfo!.AppendLine(info);
    }
}
