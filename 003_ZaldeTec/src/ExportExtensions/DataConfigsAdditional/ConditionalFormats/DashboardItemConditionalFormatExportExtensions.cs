/*
 * Exports a DashboardItemConditionalFormat: AutoMapper fills the view, then the Rules collection
 * is rebuilt by exporting each rule through the rule Export extensions from
 * ConditionalFormattingRules, passing the same mapper and settings down.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormats;

public static class DashboardItemConditionalFormatExportExtensions
{
    public static DashboardItemConditionalFormatExportView Export(this DashboardItemConditionalFormat dashboardItemConditionalFormat,
                                                                  IMapper mapper,
                                                                  ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        // Whatever AutoMapper writes to Rules here is overwritten by the next step.
        var exportView = mapper.Map<DashboardItemConditionalFormatExportView>(dashboardItemConditionalFormat);

        // A null Rules collection yields an empty list through the ?? [] fallback, so the view's
        // Rules is never null after this call; rule order is kept.
        exportView.Rules = dashboardItemConditionalFormat.Rules
                                                         ?.Select(x => x.Export(mapper, settings))
                                                         .ToList() ?? [];

        return exportView;
    }
}
