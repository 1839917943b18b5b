/*
 * Converts the base view settings of a dashboard item into its export view by delegating all field
 * copying to the injected AutoMapper configuration.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemBaseViewSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings.DashboardItemBaseViewSettings;
using DashboardItemBaseViewSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemBaseViewSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ViewSettings;

public static class DashboardItemBaseViewSettingsExportExtensions
{
    /// <summary>
    /// The returned view is the mapper's output, with nothing adjusted afterwards.
    /// </summary>
    public static DashboardItemBaseViewSettingsExportView Export(this DashboardItemBaseViewSettings viewSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemBaseViewSettingsExportView>(viewSettings);
        return exportView;
    }
}
