/*
 * FluentValidation rules for DataFilters. Title must be non-empty, category and type must be set
 * to defined enum values, and Values must be non-null with at least one entry.
 */
namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

using FluentValidation;

public sealed class DataFiltersValidator : AbstractValidator<DataFilters>
{
    public DataFiltersValidator()
    {
        RuleFor(x => x.Title).NotEmpty();
        RuleFor(r => r.FilterCategory).NotNull().IsInEnum();
        RuleFor(r => r.FilterType).NotNull().IsInEnum();
        RuleFor(r => r.Values).NotNull().Must(m => m.Any());
    }
}
