/*
 * Validates an exploration config item: Type must be a defined enum member, and every Data element
 * goes through ExplorationConfigItemDataValidator.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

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
