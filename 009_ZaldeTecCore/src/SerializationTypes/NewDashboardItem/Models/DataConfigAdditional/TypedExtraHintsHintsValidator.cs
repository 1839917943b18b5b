using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using System.Collections.Frozen;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

/// <summary>
/// Validator for the <see cref="TypedExtraHints"/> class.
/// </summary>
public sealed class TypedExtraHintsHintsValidator : AbstractValidator<TypedExtraHints>
{

	/// <summary>
	/// Initializes the validation rules for keys and values.
	/// </summary>
	public TypedExtraHintsHintsValidator()
	{
		// Validate keys
		RuleFor(x => x.CurrentKeys)
			.NotNull()
			.NotEmpty()
			.ForEach(key =>
			{
				// Each key must be non-empty on its own, so a collection holding only blank keys
				// passes the outer NotEmpty but fails here.
				key.NotEmpty();
			});

		// Validate values
		RuleFor(x => x.ExtraHintsValue)
			.NotNull()
			.NotEmpty()
			.Must(dict => dict.All(kvp => !string.IsNullOrEmpty(kvp.Key)))
			.ForEach(kvp =>
			{
				// Each null value is reported against its own entry. The key check above uses
				// IsNullOrEmpty, so whitespace-only keys pass.
				kvp.Must(keyValuePair => keyValuePair.Value != null);
			});
	}
}
