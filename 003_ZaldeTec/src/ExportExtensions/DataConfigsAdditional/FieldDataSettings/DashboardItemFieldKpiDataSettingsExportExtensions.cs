/*
 * Converts a field's KPI data settings into its export view: AutoMapper fills the view first, and
 * then the card sort is mapped again on its own.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemFieldKpiDataSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings.DashboardItemFieldKpiDataSettings;
using DashboardItemKpiDataSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemKpiDataSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.FieldDataSettings;

public static class DashboardItemFieldKpiDataSettingsExportExtensions
{
    public static DashboardItemKpiDataSettingsExportView Export(this DashboardItemFieldKpiDataSettings dataSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // Mapping runs first, so the CardSort assignment below overwrites whatever the profile put
        // there.
        var exportView = mapper.Map<DashboardItemKpiDataSettingsExportView>(dataSettings);

        // map card sort
        exportView.CardSort = mapper.Map<ViewModels.Application.AppExportModels.DashboardItemSortExportView>(dataSettings.CardSort);

        return exportView;
    }
}
