/*
 * FluentValidation rules that nest from the outside in. ExplorationValidator requires at least one
 * scheme and passes each scheme's Value to ExplorationConfigItemValidator. That validator checks
 * the type, then passes every data entry on, and each entry's settings are checked only when
 * present.
 */
using FluentValidation;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class ExplorationConfigItemDataValidator : AbstractValidator<ExplorationConfigItemData>
{
    public ExplorationConfigItemDataValidator()
    {
        RuleFor(x => x.DataConfigItemKey)
            .NotEmpty();
        RuleFor(x => x.IsEnabled)
            .NotNull();
        When(x => x.Settings != null, () =>
        {
            RuleFor(x => x.Settings)
                .SetValidator(new ExplorationSettingsValidator());
        });
    }
}

public sealed class ExplorationSettingsValidator : AbstractValidator<ExplorationSettings>
{
    public ExplorationSettingsValidator()
    {
        // Width is optional, but when it is given it must be positive: 0 or -2 fails and 0.5
        // passes.
        When(x => x.Width != null, () =>
        {
            RuleFor(x => x.Width)
                .GreaterThan(0);
        });
    }
}

public sealed class ExplorationConfigItemValidator : AbstractValidator<ExplorationConfigItem>
{
    public ExplorationConfigItemValidator()
    {
        RuleFor(x => x.Type)
            .IsInEnum();

        RuleForEach(x => x.Data)
            .SetValidator(new ExplorationConfigItemDataValidator());
    }
}

public sealed class ExplorationValidator : AbstractValidator<TypedExploration>
{
    public ExplorationValidator()
    {
        RuleFor(x => x.Schemes)
            .NotEmpty();
        RuleForEach(x => x.Schemes)
            .ChildRules(items =>
            {
                items
                    .RuleFor(x => x.Value)
                    .SetValidator(new ExplorationConfigItemValidator());
            });

        // NotEmpty rejects a null or empty list. Both rules run by default, so the null check
        // inside Must stops it from throwing after NotEmpty has already failed. A list such as
        // ["a", ""] fails on its empty key.
        RuleFor(x => x.PlainExplorationSorting)
            .NotEmpty()
            .Must(x => x == null || x.All(key => !string.IsNullOrEmpty(key)));
    }
}
