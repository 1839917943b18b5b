/*
 * Converts a dashboard item's extra hint entity into its export view through the injected
 * AutoMapper configuration, without any hand-written field handling.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemExtraHint = ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemExtraHint;
using DashboardItemExtraHintExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemExtraHintExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional;

public static class DashboardItemExtraHintExportExtensions
{
    /// <summary>
    /// The output is whatever the mapping profile for these two types produces.
    /// </summary>
    public static DashboardItemExtraHintExportView Export(this DashboardItemExtraHint hint, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemExtraHintExportView>(hint);
        return exportView;
    }
}
