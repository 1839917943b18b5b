using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Сервис сбора предупреждений.
/// </summary>
public interface IWarningsCollectingService
{
    /// <summary>
    /// Метод для сбора предупреждений при некорректно заполненных параметрах фильтров формул.
    /// </summary>
    /// <param name="dataConfigs">Параметры фильтров для формул.</param>
    /// <param name="applicationId">id приложения.</param>
    /// <returns>Список предупреждений.</returns>
    Task<IEnumerable<string>> CollectFormulaFiltersWarningsAsync(
        IDictionary<string, DataConfig> dataConfigs,
        int applicationId);
}
