/*
 * Converts a container's view settings into its export view through AutoMapper. The view type name
 * is singular ("Setting"), so the profile must target exactly that type.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemContainerViewSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings.DashboardItemContainerViewSettings;
using DashboardItemContainerViewSettingExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemContainerViewSettingExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ViewSettings;

public static class DashboardItemContainerViewSettingsExportExtensions
{
    /// <summary>
    /// The mapped view is returned without any further change.
    /// </summary>
    public static DashboardItemContainerViewSettingExportView Export(this DashboardItemContainerViewSettings viewSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemContainerViewSettingExportView>(viewSettings);
        return exportView;
    }
}
