using Microsoft.Extensions.Logging;

namespace ZaldeTec.Core.QueryLogs;

/// <summary>
/// Интерфейс определяет поведение журналирования запросов на отладку.
/// </summary>
/// <typeparam name="TLog">Тип лога наследника.</typeparam>
public interface IHttpRequestLogger<TLog> : ITraceEventsLogger<TLog>
    where TLog : ITraceEventsLog
{
    /// <summary>
    /// Информация о запросе.
    /// </summary>
    HttpRequestContext RequestInfo { get; set; }
}
