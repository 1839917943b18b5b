namespace ZaldeTec.Core.QueryLogs;

/// <summary>
/// A method rather than a property, so the answer can differ from call to call.
/// </summary>
public interface ITraceEventsLoggingConfiguration
{
    /// <summary>
    /// Метод возвращает true, если нужно логировать события трассировки в БД
    /// </summary>
    bool ShouldIncludeTraceEvents();
}
