/*
 * Converts the view settings of a dashboard item named GeoAnal into its export view through the
 * injected AutoMapper configuration.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemGeoAnalViewSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings.DashboardItemGeoAnalViewSettings;
using DashboardItemGeoAnalViewSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemGeoAnalViewSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ViewSettings;

public static class DashboardItemGeoAnalViewSettingsExportExtensions
{
    /// <summary>
    /// The result comes entirely from the mapping profile for this pair of types.
    /// </summary>
    public static DashboardItemGeoAnalViewSettingsExportView Export(this DashboardItemGeoAnalViewSettings viewSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemGeoAnalViewSettingsExportView>(viewSettings);
        return exportView;
    }
}
