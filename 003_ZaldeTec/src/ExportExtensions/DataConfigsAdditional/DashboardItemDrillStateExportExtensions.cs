/*
 * Converts a dashboard item's drill state entity into its export view with a single AutoMapper
 * call, so the configured mapping decides which fields travel.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemDrillState = ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDrillState;
using DashboardItemDrillStateExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemDrillStateExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional;

public static class DashboardItemDrillStateExportExtensions
{
    /// <summary>
    /// Returns the mapped view directly, and nothing is adjusted after mapping.
    /// </summary>
    public static DashboardItemDrillStateExportView Export(this DashboardItemDrillState drillState, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemDrillStateExportView>(drillState);
        return exportView;
    }
}
