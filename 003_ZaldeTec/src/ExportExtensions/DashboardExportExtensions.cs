/*
 * Converts a dashboard into its export view: AutoMapper builds the base view, then bookmarks and
 * items are set from their own Export methods with the same settings.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;
using AutoMapper;

namespace ZaldeTec.ExportExtensions;

/// <summary>
/// Extensions for exporting Dashboard
/// </summary>
public static class DashboardExportExtensions
{
    /// <summary>
    /// Преобразовать Дашборд в объект-экспорт.
    /// </summary>
    public static DashboardExportView Export(this Dashboard dashboard, IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        var dashboardExportView = mapper.Map<DashboardExportView>(dashboard);

        // There is no null check, so FilterBookmarks and Items must be loaded, otherwise Select
        // throws.
        dashboardExportView.FilterBookmarks = dashboard.FilterBookmarks.Select(b => b.Export(mapper, settings))
                                                       .ToList();
        
        dashboardExportView.ItemViews = dashboard.Items.Select(i => i.Export(mapper, settings))
                                                   .ToList();
        
        return dashboardExportView;
    }
}
