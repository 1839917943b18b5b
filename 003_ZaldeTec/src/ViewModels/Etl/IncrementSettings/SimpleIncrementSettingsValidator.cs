#nullable enable
using FluentValidation;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings;

public sealed class SimpleIncrementSettingsValidator : AbstractValidator<SimpleIncrementSettingsViewModel>
{
    public SimpleIncrementSettingsValidator()
    {
        // Only Simple passes. This kind has no other fields to check.
        RuleFor(x => x.Type).IsInEnum().Equal(IncrementalTransferMode.Simple)
            .WithMessage("Incorrect type of incremental update settings");
    }
}
