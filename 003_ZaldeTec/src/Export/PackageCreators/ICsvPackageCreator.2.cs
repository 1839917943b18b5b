using Microsoft.Extensions.Localization;
using ZaldeTec.Export.Packages;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Export.PackageCreators;

/// <summary>
/// Создатель Csv пакета
/// </summary>
public interface ICsvPackageCreator : IPackageCreator
{
    /// <summary>
    /// Создает пакет
    /// </summary>
    /// <param name="exportConfig">Конфиг экспорта</param>
    /// <returns>Экземпляр пакета</returns>
    ICsvPackage CreatePackage(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, DataForExport data);

    /// <summary>
    ///  Создает пустой пакет
    /// </summary>
    /// <returns>Экземпляр пакета без данных</returns>
    ICsvPackage CreateEmptyPackage();
}
