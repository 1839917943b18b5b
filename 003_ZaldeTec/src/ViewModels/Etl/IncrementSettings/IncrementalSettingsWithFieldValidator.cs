using FluentValidation;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings;

public sealed class IncrementalSettingsWithFieldValidator : AbstractValidator<IncrementSettingsWithFieldViewModel>
{
    public IncrementalSettingsWithFieldValidator()
    {
        // Type must be exactly ByField, so settings of another kind never pass this
        // validator.
        RuleFor(x => x.Type).IsInEnum().Equal(IncrementalTransferMode.ByField).WithMessage(
            "Incorrect type of incremental update settings");
        RuleFor(x => x.FieldId).NotEmpty().GreaterThan(0).WithMessage(
            "The value of the FieldId field in the API request must be greater than 0");
    }
}
