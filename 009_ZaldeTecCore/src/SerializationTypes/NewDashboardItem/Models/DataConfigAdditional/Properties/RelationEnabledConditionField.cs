using FluentValidation;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;

/// <summary>
/// Represents a field-based condition for enabling relations, including field metadata and identifiers.
/// </summary>
public sealed record RelationEnabledConditionField : IRelationEnabledCondition
{
	/// <summary>
	/// Identifier of the field used in the condition.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[JsonPropertyName("field_id")]
	public int? FieldId { get; set; }

	/// <summary>
	/// Alias name used for the field.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[JsonPropertyName("alias")]
	public string? Alias { get; set; }

	/// <summary>
	/// Integer code representing the field's type.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[JsonPropertyName("field_type")]
	public int? FieldType { get; set; }

	/// <summary>
	/// Name of the column.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[JsonPropertyName("column")]
	public string? Column { get; set; }

	/// <summary>
	/// Integer representing the data type of the field.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[JsonPropertyName("data_type")]
	public int? DataType { get; set; }
}
