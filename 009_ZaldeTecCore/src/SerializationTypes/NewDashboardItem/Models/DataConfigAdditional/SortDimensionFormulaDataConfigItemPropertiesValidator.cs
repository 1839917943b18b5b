/*
 * Checks a dimension sort item by running the dimension validator on the whole object, then
 * requiring a defined sort type and a type of field.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class SortDimensionFormulaDataConfigItemPropertiesValidator : AbstractValidator<SortDimensionProperties>
{
    public SortDimensionFormulaDataConfigItemPropertiesValidator()
    {
        RuleFor(r => r).SetValidator(new DimensionDataConfigItemPropertiesValidator());
        RuleFor(r => r.SortType).IsInEnum().NotNull();
        // Any other type value, such as formula, fails this rule.
        RuleFor(r => r.Type).NotNull().Equal(TypePropertiesValue.field);
    }
}
