/*
 * Checks that a sort entry is tagged with the sort item type and carries properties.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;


namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;


public sealed class SortPropertiesValidator : AbstractValidator<SortProperties>
{
    public SortPropertiesValidator()
    {
        RuleFor(dtp => dtp.Type).IsInEnum().Equal(TypeDataConfigItemValue.sort);
        // This rule checks only that the properties are present, not what they contain.
        RuleFor(dtp => dtp.Properties).NotNull();
    }
}
