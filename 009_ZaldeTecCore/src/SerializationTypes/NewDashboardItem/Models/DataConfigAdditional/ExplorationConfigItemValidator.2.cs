/*
 * FluentValidation rules for one data entry of an exploration config item: the key must be
 * non-empty and IsEnabled must be set. Settings are checked only when present, and then Width only
 * when given.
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
        RuleFor(x => x.Settings)
            .SetValidator(new ExplorationSettingsValidator())
            .When(x => x.Settings is not null);
    }
}

public sealed class ExplorationSettingsValidator : AbstractValidator<ExplorationSettings>
{
    public ExplorationSettingsValidator()
    {
        RuleFor(x => x.Width)
            .GreaterThan(0)
            .When(x => x.Width is not null);
    }
}
