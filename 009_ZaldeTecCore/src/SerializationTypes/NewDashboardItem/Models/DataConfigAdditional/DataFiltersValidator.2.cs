/*
 * Checks that a dashboard filter has a title, a defined category and type, and at least one value.
 */
using FluentValidation;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class DataFiltersValidator : AbstractValidator<DataFilters>
{
    public DataFiltersValidator()
    {
        RuleFor(x => x.Title).NotEmpty();

        RuleFor(r => r.FilterCategory).IsInEnum().NotNull();

        RuleFor(r => r.FilterType).IsInEnum().NotNull();

        // The stop cascade keeps Any from running on a null list and throwing.
        RuleFor(r => r.Values).Cascade(CascadeMode.Stop).NotNull().Must(m => m.Any());
    }
}
