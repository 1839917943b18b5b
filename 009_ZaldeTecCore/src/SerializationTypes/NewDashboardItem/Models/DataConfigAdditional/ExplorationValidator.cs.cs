/*
 * Validates a typed exploration. Schemes must be non-empty, and each entry's Value is checked by
 * ExplorationConfigItemValidator, which in turn checks its data entries. PlainExplorationSorting
 * must be non-empty.
 */
using System.Linq;
using FluentValidation;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class ExplorationValidator : AbstractValidator<TypedExploration>
{
    public ExplorationValidator()
    {
        RuleFor(x => x.Schemes)
            .NotEmpty();

        RuleForEach(x => x.Schemes)
            .ChildRules(items =>
            {
                items.RuleFor(x => x.Value)
                    .SetValidator(new ExplorationConfigItemValidator());
            });

        RuleFor(x => x.PlainExplorationSorting)
            .NotEmpty()
            .Must(x => x.All(key => !string.IsNullOrEmpty(key)));
    }
}
