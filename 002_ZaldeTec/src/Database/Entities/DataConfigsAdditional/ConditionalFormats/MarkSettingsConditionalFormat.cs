/*
 * A conditional format that belongs to one MarkSettings row. It derives from ConditionalFormat
 * directly, so it has no target field. Its rules link back through
 * MarkSettingsConditionalFormatId.
 */
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats.Abstract;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

public sealed class MarkSettingsConditionalFormat : ConditionalFormat
{
	public MarkSettings MarkSettings { get; set; }
	public int MarkSettingsId { get; set; }
	
	public ICollection<MarkSettingsConditionalFormattingRule> Rules { get; set; }
}
