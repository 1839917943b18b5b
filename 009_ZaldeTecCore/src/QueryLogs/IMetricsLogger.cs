namespace ZaldeTec.Core.QueryLogs;

/// <summary>
/// Collects finished metrics steps.
/// </summary>
public interface IMetricsLogger<in TLog> where TLog : IMetricsLog
{
    void AddLog(TLog log);
}
