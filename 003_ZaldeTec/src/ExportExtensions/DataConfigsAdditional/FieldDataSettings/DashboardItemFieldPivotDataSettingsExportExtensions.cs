/*
 * Converts a field's pivot data settings entity into the pivot data settings export view through
 * the injected AutoMapper configuration, with no extra steps.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemFieldPivotDataSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings.DashboardItemFieldPivotDataSettings;
using DashboardItemPivotDataSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemPivotDataSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.FieldDataSettings;

public static class DashboardItemFieldPivotDataSettingsExportExtensions
{
    /// <summary>
    /// The entity type carries "Field" in its name and the view type does not, so the profile must
    /// map exactly these types.
    /// </summary>
    public static DashboardItemPivotDataSettingsExportView Export(this DashboardItemFieldPivotDataSettings dataSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemPivotDataSettingsExportView>(dataSettings);
        return exportView;
    }
}
