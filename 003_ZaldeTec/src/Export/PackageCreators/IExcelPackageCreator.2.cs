using Microsoft.Extensions.Localization;
using ZaldeTec.Export.Packages;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Export.PackageCreators;

/// <summary>
/// Создатель Excel пакета
/// </summary>
public interface IExcelPackageCreator : IPackageCreator
{
    /// <summary>
    /// Создает пакет
    /// </summary>
    /// <param name="exportConfig">Конфиг экспорта</param>
    /// <returns>Экземпляр пакета</returns>
    IExcelPackage CreatePackage(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, DataForExport data);

    /// <summary>
    ///  Создает пустой пакет
    /// </summary>
    /// <returns>Экземпляр пакета без данных</returns>
    IExcelPackage CreateEmptyPackage();

    /// <summary>
    /// Создает пакет для сводной таблицы
    /// </summary>
    /// <param name="exportConfig">Конфиг экспорта</param>
    /// <param name="stringLocalizer">Локализатор строк</param>
    /// <param name="data">Данные</param>
    /// <param name="originalMeasureNames">Оригинальные названия мер</param>
    IExcelPackage CreatePackageForPivotTable(
        ExportDataConfigViewModelOld exportConfig,
        IStringLocalizer<SharedResource> stringLocalizer,
        PivotTableResult data,
        string[] originalMeasureNames);
}
