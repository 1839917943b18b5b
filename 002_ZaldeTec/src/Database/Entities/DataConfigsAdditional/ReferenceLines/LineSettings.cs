/*
 * Line look of a reference line: type and color, an optional value field, and its conditional
 * formats.
 */
using ZaldeTec.Database.Entities.DataConfigs;
using Expression = System.Linq.Expressions.Expression;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;

public sealed class LineSettings
{
	public int Id { get; set; }

	public int ReferenceLineId { get; set; }
	public ReferenceLine ReferenceLine { get; set; }

	/// <summary>
	/// Type and Color are init-only, so they can be set only while the object is initialized.
	/// </summary>
	public string Type { get; init; }
	public string Color { get; init; }
	
	public DashboardItemField? ValueField { get; set; }
	public int? ValueFieldId { get; set; }

	public ICollection<ConditionalFormats.LineSettingsConditionalFormat> ConditionalFormats { get; set; }
}
