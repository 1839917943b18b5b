/*
 * Reference line on a dashboard item that owns one line-settings record, one mark-settings record
 * and an optional conditional display, next to an IsConditionalDisplayEnabled flag.
 */
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;

public sealed class ReferenceLine
{
    public int Id { get; set; }
	
    /// <summary>
    /// Not null
    /// </summary>
    public DashboardItem DashboardItem { get; set; }
    public int DashboardItemId { get; set; }

    public string Key { get; set; }
    public string Axis { get; set; }
    public int SortOrder { get; set; }

    public bool IsConditionalDisplayEnabled { get; set; }

    public LineSettings Line { get; set; }
	public MarkSettings Mark { get; set; }
	/// <summary>
	/// Nullable, so a line can have no conditional display record.
	/// </summary>
	public ConditionDisplay.ReferenceLineConditionalDisplay? ConditionalDisplay { get; set; }
}
