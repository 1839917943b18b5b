using Microsoft.Extensions.Localization;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Export.DataExportPreparers;

/// <summary>
/// Контракт подготовки данных для экспорта
/// </summary>
public interface IDataExportPreparer
{
    /// <summary>
    /// Подготовка данных для экспорта
    /// </summary>
    /// <param name="graphResult">Результат графа</param>
    /// <param name="exportConfig">Кофиг экспорта</param>
    /// <param name="stringLocalizer">Локализатор строк</param>
    /// <param name="hiddenColumnsNames">Массив скрытых колонок, которые указаны в экспорте</param>
    /// <returns>Данные для экспорта</returns>
    DataForExport PrepareData(BaseGraphResult graphResult, ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, string[] originalMeasuresNames,  string[] hiddenColumnsNames);
}
