/*
 * Converts a pivot dashboard item's view settings into its export view through the injected
 * AutoMapper configuration, without extra steps.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemPivotViewSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings.DashboardItemPivotViewSettings;
using DashboardItemPivotViewSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemPivotViewSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ViewSettings;

public static class DashboardItemPivotViewSettingsExportExtensions
{
    /// <summary>
    /// Fields exported here are exactly those the mapping profile copies.
    /// </summary>
    public static DashboardItemPivotViewSettingsExportView Export(this DashboardItemPivotViewSettings viewSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemPivotViewSettingsExportView>(viewSettings);
        return exportView;
    }
}
