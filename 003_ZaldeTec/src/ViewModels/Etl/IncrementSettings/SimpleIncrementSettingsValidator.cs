#nullable enable
using FluentValidation;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings;

public sealed class SimpleIncrementSettingsValidator : AbstractValidator<SimpleIncrementSettingsViewModel>
{
    public SimpleIncrementSettingsValidator()
    {
        // Only ByChangeDate passes. This kind has no other fields to check.
        RuleFor(x => x.Type).IsInEnum().Equal(IncrementalTransferMode.ByChangeDate)
            .WithMessage("Incorrect type of incremental update settings");
    }
}
