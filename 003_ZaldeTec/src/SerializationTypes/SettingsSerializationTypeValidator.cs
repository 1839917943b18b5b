using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.SerializationTypes;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Represents a validator for validating a setting serialization type.
/// </summary>
public sealed class SettingsSerializationTypeValidator : AbstractValidator<ISettingsGroupMetadata>
{
	/// <summary>
	/// Represents a validator for SettingSerializationType.
	/// </summary>
	public SettingsSerializationTypeValidator(IStringLocalizer<SettingsApiController> localizer)
	{
		// Every entry from GetMetadatas is checked by the single-setting validator, so each
		// failing setting adds its own message.
		RuleForEach(s => s.GetMetadatas())
			.SetValidator(new SettingSerializationTypeValidator(localizer));
	}
}
