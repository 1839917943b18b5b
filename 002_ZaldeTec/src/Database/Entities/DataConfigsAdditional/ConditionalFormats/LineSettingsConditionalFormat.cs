/*
 * A conditional format that belongs to one LineSettings row. It derives from ConditionalFormat
 * directly, so it has no target field. Its rules link back through
 * LineSettingsConditionalFormatId.
 */
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats.Abstract;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

public sealed class LineSettingsConditionalFormat : ConditionalFormat
{
	public LineSettings LineSettings { get; set; }
	public int LineSettingsId { get; set; }
	
	public ICollection<LineSettingsConditionalFormattingRule> Rules { get; set; }
}
