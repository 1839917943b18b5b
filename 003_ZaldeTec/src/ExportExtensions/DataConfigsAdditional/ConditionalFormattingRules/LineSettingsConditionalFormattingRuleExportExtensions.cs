/*
 * Converts a conditional formatting rule that belongs to line settings into its export view,
 * relying entirely on the injected AutoMapper configuration for the field values.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using LineSettingsConditionalFormattingRule = ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules.LineSettingsConditionalFormattingRule;
using LineSettingsConditionalFormattingRuleExportView = ZaldeTec.ViewModels.Application.AppExportModels.LineSettingsConditionalFormattingRuleExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormattingRules;

public static class LineSettingsConditionalFormattingRuleExportExtensions
{
    /// <summary>
    /// Nothing is added after mapping, so the shape of the result is set solely by the mapping
    /// profile for these types.
    /// </summary>
    public static LineSettingsConditionalFormattingRuleExportView Export(this LineSettingsConditionalFormattingRule formattingRule, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<LineSettingsConditionalFormattingRuleExportView>(formattingRule);
        return exportView;
    }
}
