/*
 * Validates a filter request with FluentValidation: a DashboardId of 0, the int default, fails
 * NotEmpty with a localized message, and AppliedFilters must not be null.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.ViewModels.Filters
{
    public sealed class FilterInputModelValidator : AbstractValidator<FilterInputViewModel>
    {
        public FilterInputModelValidator(IStringLocalizer<ZaldeTec.SharedResource> localizer)
        {
            RuleFor(r => r.DashboardId).NotEmpty().WithName("dashboard_id").WithMessage(localizer["WrongIntFormat", "dashboard_id"]);
            RuleFor(r => r.AppliedFilters).NotNull().WithName("applied_filters");
        }
    }
}
