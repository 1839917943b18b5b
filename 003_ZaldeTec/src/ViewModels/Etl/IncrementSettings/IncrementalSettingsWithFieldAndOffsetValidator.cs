/*
 * Checks ByFieldAndOffset settings: the mode must be exactly that value, and FieldId and
 * FieldOffset must both be positive.
 */
using FluentValidation;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings;

public sealed class
    IncrementalSettingsWithFieldAndOffsetValidator : AbstractValidator<IncrementSettingsWithFieldAndOffsetViewModel>
{
    public IncrementalSettingsWithFieldAndOffsetValidator()
    {
        RuleFor(x => x.Type).IsInEnum().Equal(IncrementalTransferMode.ByFieldAndOffset).WithMessage(
            "Incorrect type of incremental update settings");
        // WithMessage attaches only to GreaterThan, so a value of 0 also yields NotEmpty's default
        // message, while -5 yields only this one.
        RuleFor(x => x.FieldId).NotEmpty().GreaterThan(0).WithMessage(
            "The value of the FieldId field in the API request must be greater than 0");
        RuleFor(x => x.FieldOffset).NotEmpty().GreaterThan(0).WithMessage(
            "The value of the FieldOffset field in the API request must be greater than 0");
    }
}
