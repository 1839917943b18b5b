/*
 * Gathers the exported pivot data settings for a set of dashboard item fields, keyed by field id,
 * together with every sort id those settings reference.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.ExportExtensions;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class AppExportModelCreator : IAppExportModelCreator
{
    /// <summary>
    /// Field ids with no stored settings get no dictionary entry, and an empty id collection gives
    /// an empty dictionary and set.
    /// </summary>
    private async Task<PivotSettingsForExportResult> GetPivotSettingsExportViews(
        IReadOnlyCollection<int> dashboardItemFieldIds
    )
    {
        // Sort is loaded with each setting, and each field's group exports its settings in
        // share-settings mode and keeps its distinct sort ids.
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

        var exportedPivotSettingsGroupedByFieldId = pivotSettingsExports
            .DistinctBy(x => x.DashboardItemFieldId)
            .ToDictionary(
                x => x.DashboardItemFieldId,
                x => x.Exported
            );

        // The hash set merges sort ids shared across fields, so groups with {3,5} and {5} yield
        // {3,5}.
        var allSortIds = pivotSettingsExports
            .SelectMany(x => x.SortIds)
            .ToHashSet();

        return new PivotSettingsForExportResult(exportedPivotSettingsGroupedByFieldId, allSortIds);
    }
}
