/*
 * Request body for a new column in a data set change; each property is left out of written JSON
 * while null or default.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

public sealed record ExternalDataSetChangeTransformNewColumnRequest
{
	[JsonPropertyName("new_name")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? NewName { get; init; }
	
	[JsonPropertyName("column_name")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? ColumnName { get; init; }
	
	/// <summary>
	/// With no string converter here, this is written as a number unless the enum type declares its
	/// own converter.
	/// </summary>
	[JsonPropertyName("func")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public ExternalFunctionType AggregateFunction { get; init; }
}
