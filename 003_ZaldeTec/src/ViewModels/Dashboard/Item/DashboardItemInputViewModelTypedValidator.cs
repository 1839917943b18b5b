/*
 * Checks a typed dashboard item input by applying the TypedDataConfigAdditional rules to its
 * nested config property.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed class DashboardItemInputViewModelTypedValidator : AbstractValidator<DashboardItemInputViewModelTyped>
{
    public DashboardItemInputViewModelTypedValidator()
    {
        RuleFor(r => r.TypedDataConfigAdditional).SetValidator(new TypedDataConfigAdditionalValidator());
    }
}
