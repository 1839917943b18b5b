using ZaldeTec.Core.Enums;

namespace ZaldeTec.SerializationTypes.QueryConstruction;

/// <summary>
/// Pairs a filter type with FROM clause SQL for the field.
/// </summary>
public sealed class DataSetFieldSpecialFilterInfo
{
	public FilterType UsedFilterType { get; set; }

	/// <summary>
	/// SQL code used in the FROM clause of the field's query, without the FROM keyword
	/// </summary>
	public string FromPart { get; set; }
}
