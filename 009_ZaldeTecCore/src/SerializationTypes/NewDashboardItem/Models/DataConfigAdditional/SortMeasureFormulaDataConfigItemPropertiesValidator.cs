/*
 * Checks a measure-formula sort item by running the measure-formula validator on the whole object,
 * then requiring a defined sort type and a type of formula.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class SortMeasureFormulaDataConfigItemPropertiesValidator : AbstractValidator<SortMeasureFormulaProperties>
{
    public SortMeasureFormulaDataConfigItemPropertiesValidator()
    {
        RuleFor(r => r).SetValidator(new MeasureFormulaDataConfigItemPropertiesValidator());
        RuleFor(r => r.SortType).IsInEnum().NotNull();
        // Any other type value, such as field, fails this rule.
        RuleFor(r => r.Type).NotNull().Equal(TypePropertiesValue.formula);
    }
}
