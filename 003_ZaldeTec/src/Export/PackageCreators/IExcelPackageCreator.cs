/*
 * Contract for building Excel packages from an export configuration and a localizer plus either
 * tabular export data or a pivot table result, or an empty package that takes no inputs.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Export.Packages;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Export.PackageCreators
{
    public interface IExcelPackageCreator : IPackageCreator
    {
        IExcelPackage CreatePackage(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, DataForExport data);
        IExcelPackage CreateEmptyPackage();
        IExcelPackage CreatePackageForPivotTable(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, PivotTableResult data);
    }
}
