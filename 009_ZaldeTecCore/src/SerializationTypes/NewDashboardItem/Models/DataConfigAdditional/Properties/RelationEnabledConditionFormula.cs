using FluentValidation;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;

/// <summary>
/// Represents a formula-based condition for enabling relations, including formula expression and metadata.
/// </summary>
public record RelationEnabledConditionFormula : IRelationEnabledCondition
{
	/// <summary>
	/// Identifier of the formula used in the condition.
	/// </summary>
	[JsonPropertyName("value_formula_id")]
	public int? Id { get; set; }

	/// <summary>
	/// Formula expression used in the condition.
	/// </summary>
	[JsonPropertyName("value_formula")]
	public string? Formula { get; set; }

	/// <summary>
	/// Indicates whether the formula is executed in SQL mode.
	/// </summary>
	[JsonPropertyName("isSqlMode")]
	public bool? IsSqlMode { get; set; }

	/// <summary>
	/// Title or display name of the formula condition.
	/// </summary>
	[JsonPropertyName("title")]
	public string? Title { get; set; }
}
