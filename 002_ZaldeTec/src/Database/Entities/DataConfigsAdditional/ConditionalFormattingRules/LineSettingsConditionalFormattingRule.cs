/*
 * Formatting rule that belongs to one line-settings conditional format through a required integer
 * key; its other members come from Abstract.ConditionalFormattingRule.
 */
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;

public sealed class LineSettingsConditionalFormattingRule : Abstract.ConditionalFormattingRule
{
    public int LineSettingsConditionalFormatId { get; set; }
    public LineSettingsConditionalFormat LineSettingsConditionalFormat { get; set; }
}
