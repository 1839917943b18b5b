/*
 * A formatting rule tied by foreign key to one MarkSettingsConditionalFormat. It inherits the key,
 * the Then payload, the sort order and the source field.
 */
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules.Abstract;
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;

public sealed class MarkSettingsConditionalFormattingRule : ConditionalFormattingRule
{
	public int MarkSettingsConditionalFormatId { get; set; }
	public MarkSettingsConditionalFormat MarkSettingsConditionalFormat { get; set; }
}
