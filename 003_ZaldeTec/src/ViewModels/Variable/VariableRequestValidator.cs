/*
 * Validates a variable request: application id, value and title must be non-empty, and the title
 * is capped at 59 characters and must pass the injected title check.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.ViewModels.Variable;

public sealed class VariableRequestValidator : AbstractValidator<VariableRequest>
{
    public VariableRequestValidator(
        Formulas.Helpers.Validators.IVariableTitleValidator variableTitleValidator,
        IStringLocalizer<ApiControllers.VariablesApiController> localizer)
    {
        this.RuleFor(x => x.ApplicationId)
            .NotEmpty();

        this.RuleFor(x => x.Value)
            .NotEmpty();

        // The localized text is read once, when the validator is built, and replaces only the Must
        // check's message.
        this.RuleFor(x => x.Title)
            .NotEmpty()
            .MaximumLength(59)
            .Must(variableTitleValidator.ValidateVariableTitle)
            .WithMessage(localizer["WrongVariableTitleFormat"].ToString());
    }
}
