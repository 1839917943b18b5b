/*
 * Converts a dashboard item's conditional formatting rule entity into its export view by
 * delegating all field copying to the AutoMapper mapping for these two types.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DashboardItemConditionalFormattingRule = ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules.DashboardItemConditionalFormattingRule;
using DashboardItemConditionalFormattingRuleExportView = ZaldeTec.ViewModels.Application.AppExportModels.DashboardItemConditionalFormattingRuleExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormattingRules;

public static class DashboardItemConditionalFormattingRuleExportExtensions
{
    /// <summary>
    /// Returns the mapper's output as is, so a new property on the view is exported only once the
    /// mapping profile covers it.
    /// </summary>
    public static DashboardItemConditionalFormattingRuleExportView Export(this DashboardItemConditionalFormattingRule formattingRule, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DashboardItemConditionalFormattingRuleExportView>(formattingRule);
        return exportView;
    }
}
