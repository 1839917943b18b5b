namespace ZaldeTec.SerializationTypes.QueryConstruction;

/// <summary>
/// SQL pieces for a data set's query. The main dimension members stay null unless the chop type is
/// EntityWithMainDimension.
/// </summary>
public sealed class FilterBySqlCode
{
	public List<FieldInfo> Fields { get; set; }

	/// <summary>
	/// SQL code used in the FROM clause of the data set's query, without the FROM keyword
	/// </summary>
	public string FromPart { get; set; }

	/// <summary>
	/// Only filled when chop type is EntityWithMainDimension
	/// </summary>
	public List<FieldInfo> MainDimensionFields { get; set; }

	/// <summary>
	/// Only filled when chop type is EntityWithMainDimension
	/// </summary>
	public string MainDimensionFromPart { get; set; }
}

public sealed class FieldInfo
{
	public int Id { get; set; }
	public string Alias { get; set; }
}
