/*
 * Contract for building CSV packages, either filled from an export configuration, a localizer and
 * the data to export, or empty.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Export.Packages;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Export.PackageCreators
{
    public interface ICsvPackageCreator : IPackageCreator
    {
        ICsvPackage CreatePackage(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, DataForExport data);
        ICsvPackage CreateEmptyPackage();
    }
}
