using Microsoft.EntityFrameworkCore;
using ZALDETEC.Exceptions.Exceptions;
using ZALDETEC.Resources.ResxLabels;
using ZALDETEC.Services.Localization;
using ZaldeTec.Constants.Constants;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Data.v2;
using ZaldeTec.Core.Objects;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldCalculations;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataFillers;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSourceFilters;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSourceGroupings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSourceResultFilters;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSourceSortings;
using ZaldeTec.Database.Entities.Dictionaries.BaseDictionaries;
using ZaldeTec.Database.Entities.Dictionaries.ChartDictionaries;
using ZaldeTec.Database.Entities.Dictionaries.CommonDictionaries;
using ZaldeTec.Database.Entities.Dictionaries.DataFields;
using ZaldeTec.Database.Entities.Dictionaries.DataSource;
using ZaldeTec.Database.EntityConfigurations;
using ZaldeTec.DB.Extensions;
using ZaldeTec.ExportExtensions;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.ExportExtensions.Dictionaries.BaseDictionaries;
using ZaldeTec.ExportExtensions.Dictionaries.ChartDictionaries;
using ZaldeTec.ExportExtensions.Dictionaries.CommonDictionaries;
using ZaldeTec.ExportExtensions.Dictionaries.DataConfigsAdditional.FieldCalculations;
using ZaldeTec.ExportExtensions.Dictionaries.DataConfigsAdditional.FieldDataFillers;
using ZaldeTec.ExportExtensions.Dictionaries.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.ExportExtensions.Dictionaries.DataConfigsAdditional.FieldDataSourceFilters;
using ZaldeTec.ExportExtensions.Dictionaries.DataConfigsAdditional.FieldDataSourceGroupings;
using ZaldeTec.ExportExtensions.Dictionaries.DataConfigsAdditional.FieldDataSourceResultFilters;
using ZaldeTec.ExportExtensions.Dictionaries.DataConfigsAdditional.FieldDataSourceSortings;
using ZaldeTec.ExportExtensions.Dictionaries.DataFields;
using ZaldeTec.ExportExtensions.Dictionaries.DataSources;
using ZaldeTec.ExportExtensions.Dictionaries.FolderDictionaries;
using ZaldeTec.ExportExtensions.Dictionaries.ParamDictionaries;
using ZaldeTec.ExportExtensions.Objects;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZALDETEC.Services.Helpers.StreamOperationHelper.Import;
using EvvivioModels.ApiRequestResponseModels;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class AppExportModelCreator : IAppExportModelCreator
{
    /// <summary>
    /// Gathers the pivot settings of the given dashboard fields for export. Fields with no settings
    /// get no dictionary entry rather than an empty list.
    /// </summary>
    private async Task<PivotSettingsForExportResult> GetPivotSettingsExportViews(
        IReadOnlyCollection<int> dashboardItemFieldIds
    )
    {
        // Sort is included so that each setting is loaded with its sort before it is converted by
        // Export. Fields are matched by Contains, so an empty id list returns no settings.
        var pivotSettingsExports = await _db
            .DashboardItemPivotDataSettings.Where(x =>
                dashboardItemFieldIds.Contains(x.DashboardItemFieldId)
            )
            .Include(s => s.Sort)
            .GroupBy(x => x.DashboardItemFieldId)
            .Select(g => new
            {
                DashboardItemFieldId = g.Key,
                Exported = g.Select(x =>
                        x.Export(_mapper, ExportSettingsEnum.ShareDataConfigsSettings)
                    )
                    .ToList(),
                SortIds = g.Select(x => x.SortId).Distinct().ToList(),
            })
            .ToListAsync();

        // A field's settings are all in one group, so keys should already be unique. DistinctBy
        // keeps the first entry for any repeated key, because ToDictionary would throw on a
        // duplicate.
        var exportedPivotSettingsGroupedByFieldId = pivotSettingsExports
            .DistinctBy(x => x.DashboardItemFieldId)
            .ToDictionary(
                x => x.DashboardItemFieldId,
                x => x.Exported
            );

        // Sorts are only de-duplicated within each field above. The set also merges sorts shared
        // across fields, so each sort appears once when exported.
        var allSortIds = pivotSettingsExports
            .SelectMany(x => x.SortIds)
            .ToHashSet();

        return new PivotSettingsForExportResult(exportedPivotSettingsGroupedByFieldId, allSortIds);
    }
}
