/*
 * Builds a semicolon-separated text export. It has an optional filters line first, then a header
 * line of labels, then one line per data row.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Export.Packages;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.Export;
using System.Text;

namespace ZaldeTec.Export.PackageCreators;

public sealed class CsvPackageCreator : ICsvPackageCreator
{
    public ICsvPackage CreatePackage(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, DataForExport data)
    {
        const char separatorChar = ';';
        var sb = new StringBuilder();
        
        var dataFilters = exportConfig.DataConfigAdditional?.DataFilters;
        
        // Data filters
        if (dataFilters?.Count > 0)
        {
            var dataFilterItems = dataFilters.SelectMany(f => f).ToList();
            sb.AppendLine(ExportHelper.GetFiltersDescription(stringLocalizer, dataFilterItems));
        }
        
        // Header
        sb.AppendLine(string.Join(separatorChar, data.Labels));

        // Data
        foreach (var values in data.DataRows)
        {
            // string.Join writes each value using its ToString result and writes no quotes around
            // it.
            sb.AppendLine(string.Join(separatorChar, values));
        }

        // TrimEnd removes the newline left by the last AppendLine.
        return new CsvPackage(sb.ToString().TrimEnd());
    }

    public ICsvPackage CreateEmptyPackage() => new CsvPackage(string.Empty);
}
