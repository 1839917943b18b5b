using FluentValidation;
using FluentValidation.Results;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.SerializationTypes;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Represents a validator for validating a setting serialization type.
/// </summary>
public sealed class SettingSerializationTypeValidator : AbstractValidator<SettingMetadata>
{
	/// <summary>
	/// Represents a validator for SettingSerializationType.
	/// </summary>
	public SettingSerializationTypeValidator(IStringLocalizer<SettingsApiController> localizer)
	{
		// Only settings whose Type is exactly "number" are checked; their Value must parse as an
		// int, so decimals or out-of-range numbers fail.
		RuleFor(s => s.Value)
			.Must((model, value, context) => model.Type != "number" || int.TryParse(value, out _))
			.WithMessage(s => localizer["SettingValueIntValidationSettingValueFailed", s.Value]);
	}
}
