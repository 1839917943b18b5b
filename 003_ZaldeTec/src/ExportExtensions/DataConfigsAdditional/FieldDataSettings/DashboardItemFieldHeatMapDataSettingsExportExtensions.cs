/*
 * Converts a field's heat-map data settings entity into the heat-map data settings export view by
 * delegating every field to the injected AutoMapper configuration.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemFieldHeatMapDataSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings.DashboardItemFieldHeatMapDataSettings;
using DashboardItemHeatMapDataSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemHeatMapDataSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.FieldDataSettings;

public static class DashboardItemFieldHeatMapDataSettingsExportExtensions
{
    /// <summary>
    /// The entity type carries "Field" in its name and the view type does not, so the mapping
    /// profile must be registered for exactly these two types.
    /// </summary>
    public static DashboardItemHeatMapDataSettingsExportView Export(this DashboardItemFieldHeatMapDataSettings dataSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemHeatMapDataSettingsExportView>(dataSettings);
        return exportView;
    }
}
