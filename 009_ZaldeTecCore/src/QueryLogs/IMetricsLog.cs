namespace ZaldeTec.Core.QueryLogs;

/// <summary>
/// A timed metrics step.
/// </summary>
public interface IMetricsLog
{
    void StartLog();
    void StopLog();
}
