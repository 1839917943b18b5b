namespace ZaldeTec.Core.QueryLogs;

/// <summary>
/// Интерфейс определяет поведение журнала событий.
/// </summary>
public interface ITraceEventsLog
{
    /// <summary>
    /// Начинает журналирование.
    /// </summary>
    /// <exception cref="InvalidOperationException">Наступает при повторном вызове метода без вызова <see cref="StopLog"/>.</exception>
    void StartLog();
    
    /// <summary>
    /// Останавливает журналирование.
    /// </summary>
    /// <exception cref="InvalidOperationException">Наступает при повторном вызове метода без вызова <see cref="StartLog"/> и при вызове метода журнала который не начинал работу.</exception>
    void StopLog();
    
    /// <summary>
    /// Добавляет дополнительную информацию в журнал.
    /// </summary>
    /// <param name="additionalInfo">Дополнительная информация.</param>
    void AddLogInfo(string additionalInfo);
}
