/*
 * One trace log with start and stop calls and appended text info.
 */
namespace ZaldeTec.Core.QueryLogs;

public interface ITraceEventsLog
{
    void StartLog();
    void StopLog();
    void AddLogInfo(string additionalInfo);
}
