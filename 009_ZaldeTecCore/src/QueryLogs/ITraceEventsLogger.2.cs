using Microsoft.Extensions.Logging;

namespace ZaldeTec.Core.QueryLogs;

/// <summary>
/// Интерфейс определяет поведение журналирования запросов.
/// </summary>
/// <typeparam name="TLog">Тип наследника лога.</typeparam>
public interface ITraceEventsLogger<TLog> : IDisposable
    where TLog : ITraceEventsLog
{
    /// <summary>
    /// Уровень журналирования запроса.
    /// </summary>
    LogLevel LogLevel { get; set; }

    /// <summary>
    /// Исключение.
    /// </summary>
    Exception? Exception { get; set; }

    /// <summary>
    /// Создает блок информации о запросе.
    /// </summary>
    /// <param name="reason">Причина.</param>
    /// <param name="additionalInfo">Дополнительная информация.</param>
    /// <returns>Блок логгирования запроса.</returns>
    TraceEventsLogScope<TLog> CreateTraceEventsLogScope(string reason, string? additionalInfo = null);

    /// <summary>
    /// Включает журналирование и сбор информации.
    /// </summary>
    /// <exception cref="InvalidOperationException">Метод выбросит исключение при повторной попытке журналирования.</exception>
    void EnableCollectingTraceEvents();

    /// <summary>
    /// Добавляет к журналу информацию о выполнении запроса.
    /// </summary>
    /// <param name="log">Журнал.</param>
    void AddLog(TLog log);
}
