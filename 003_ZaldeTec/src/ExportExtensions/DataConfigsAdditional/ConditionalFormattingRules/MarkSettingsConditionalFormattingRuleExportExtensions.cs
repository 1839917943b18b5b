/*
 * Exports one MarkSettingsConditionalFormattingRule with a single AutoMapper map, so its view
 * holds only what the mapping configuration produces.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormattingRules;

public static class MarkSettingsConditionalFormattingRuleExportExtensions
{
    /// <summary>
    /// No nested objects are exported by hand here; any children are left to the AutoMapper
    /// configuration.
    /// </summary>
    public static MarkSettingsConditionalFormattingRuleExportView Export(this MarkSettingsConditionalFormattingRule formattingRule,
                                                                         IMapper mapper,
                                                                         ExportSettingsEnum settings = ExportSettingsEnum.Default) =>
        mapper.Map<MarkSettingsConditionalFormattingRuleExportView>(formattingRule);
}
