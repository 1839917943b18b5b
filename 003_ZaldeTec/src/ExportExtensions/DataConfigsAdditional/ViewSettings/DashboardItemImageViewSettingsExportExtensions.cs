/*
 * Converts an image dashboard item's view settings into its export view with a single call to the
 * injected AutoMapper configuration.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemImageViewSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings.DashboardItemImageViewSettings;
using DashboardItemImageViewSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemImageViewSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ViewSettings;

public static class DashboardItemImageViewSettingsExportExtensions
{
    /// <summary>
    /// The mapped view is returned as is.
    /// </summary>
    public static DashboardItemImageViewSettingsExportView Export(this DashboardItemImageViewSettings viewSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemImageViewSettingsExportView>(viewSettings);
        return exportView;
    }
}
