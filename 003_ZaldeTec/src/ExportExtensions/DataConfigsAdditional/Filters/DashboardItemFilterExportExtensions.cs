/*
 * Converts a dashboard item filter entity into its export view with one AutoMapper call, so the
 * configured mapping decides every exported field.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemFilter = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.DashboardItemFilter;
using DashboardItemFilterExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemFilterExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.Filters;

public static class DashboardItemFilterExportExtensions
{
    /// <summary>
    /// The mapped view is returned directly.
    /// </summary>
    public static DashboardItemFilterExportView Export(this DashboardItemFilter filter, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemFilterExportView>(filter);
        return exportView;
    }
}
