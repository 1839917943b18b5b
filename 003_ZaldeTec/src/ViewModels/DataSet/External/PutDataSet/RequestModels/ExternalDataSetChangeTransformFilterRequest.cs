/*
 * Request body for one filter step of a data set change, read from snake_case JSON with
 * System.Text.Json; enums travel as their names, and column name and filter type are marked
 * required.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

public sealed record ExternalDataSetChangeTransformFilterRequest
{
	/// <summary>
	/// Omitted from written JSON while null.
	/// </summary>
	[JsonPropertyName("column_alias")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? ColumnAlias { get; init; }
	
	[Required]
	[JsonPropertyName("column_name")]
	public string ColumnName { get; init; } = default!;

	[Required]
	[JsonPropertyName("filter_type")]
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public ExternalFilterType FilterType { get; init; }
	
	/// <summary>
	/// Holds null, despite its non-nullable type, when the JSON has no values key.
	/// </summary>
	[JsonPropertyName("values")]
	public List<string> Values { get; init; } = default!;

	[JsonConverter(typeof(JsonStringEnumConverter))]
	[JsonPropertyName("join")]
	public ExternalJoinType? Join { get; init; }
	
	[JsonPropertyName("column_type")]
	public int ColumnType { get; init; }
}
