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

/// <inheritdoc />
public sealed class RelationEnabledConditionFormulaValidator : AbstractValidator<RelationEnabledConditionFormula>
{
	/// <inheritdoc />
	public RelationEnabledConditionFormulaValidator()
	{
		// Only a missing id fails, so 0 is accepted.
		RuleFor(x => x.Id)
			.NotNull();

		// Null, "" and whitespace-only formulas fail.
		RuleFor(x => x.Formula)
			.NotEmpty();

		// NotNull lets false through and rejects only an absent flag. Title has no rule.
		RuleFor(x => x.IsSqlMode)
			.NotNull();
	}
}
