using Hangfire.Storage;

namespace ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;

/// <summary>
/// Хранитель хранилища по мониторингу данных Hangfire.
/// ПРИМЕЧАНИЕ: класс, который его реализует, может быть одноразовым,
/// т.е. нужно тщательно следить за его жизненным циклом.
/// </summary>
public interface IBackgrounJobStorageMonitoringApiKeeper
{
    /// <summary>
    /// Метод отдает интерфейс предоставляет доступ только для чтения к сведениям фоновых задач.
    /// ПРИМЕЧАНИЕ: данная реализация может использовать какой-либо статичный экземпляр.
    /// Но другие реализации могут возвращать новый объект каждый раз.
    /// </summary>
    /// <returns>Интерфейс предоставляет доступ только для чтения к статистике и информации о состояниях. Мониторинг АРI Hangfire.</returns>
    IMonitoringApi GetMonitoringApi();
}
