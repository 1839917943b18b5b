/*
 * Converts a DashboardItemMeasure into its export view with AutoMapper, then replaces the mapped
 * expression with the result of the expression's own Export extension.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions.DataConfigs;

public static class DashboardItemMeasureExportExtensions
{
    public static DashboardItemMeasureExportView Export(this DashboardItemMeasure dashboardItemMeasure,
                                                        IMapper mapper,
                                                        ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        var exportView = mapper.Map<DashboardItemMeasureExportView>(dashboardItemMeasure);

        // When the measure has no expression, the view keeps whatever AutoMapper set for
        // Expression.
        if (dashboardItemMeasure.Expression != null)
            exportView.Expression = dashboardItemMeasure.Expression.Export(mapper, settings);

        return exportView;
    }
}
