/*
 * Converts a button's view settings into the button view settings export view through the injected
 * AutoMapper configuration, with no post-processing.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemButtonViewSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings.DashboardItemButtonViewSettings;
using DashboardItemButtonViewSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemButtonViewSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ViewSettings;

public static class DashboardItemButtonViewSettingsExportExtensions
{
    /// <summary>
    /// Which fields appear in the export is decided solely by the mapping profile.
    /// </summary>
    public static DashboardItemButtonViewSettingsExportView Export(this DashboardItemButtonViewSettings viewSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemButtonViewSettingsExportView>(viewSettings);
        return exportView;
    }
}
