/*
 * Converts a DashboardItemField into its export view: AutoMapper copies the field, then its
 * measure is exported through the measure's own Export extension with the same mapper and
 * settings.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions.DataConfigs;

public static class DashboardItemFieldExportExtensions
{
    public static DashboardItemFieldExportView Export(this DashboardItemField dashboardItemField,
                                                      IMapper mapper,
                                                      ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        var exportView = mapper.Map<DashboardItemFieldExportView>(dashboardItemField);

        // A field without a measure leaves DashboardItemMeasure null on the view, because the
        // null-conditional call skips the export.
        exportView.DashboardItemMeasure = dashboardItemField.DashboardItemMeasure
                                                            ?.Export(mapper, settings);

        return exportView;
    }
}
