/*
 * Validates a top-N measure formula item. The measure formula property rules are applied to the
 * whole object first, and then the ranking settings are checked: sort type, count, and the alias
 * for merged "other" rows.
 */
using FluentValidation;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class DataTopMeasureFormulaValidator : AbstractValidator<DataTopNMeasureFormula>
{
    public DataTopMeasureFormulaValidator()
    {
        // Runs the shared measure-formula property validator against the whole object, so its
        // rules and messages join this validator's results.
        RuleFor(x => x).SetValidator(new MeasureFormulaDataConfigItemPropertiesValidator());
        RuleFor(x => x.Type).NotNull();
        RuleFor(x => x.SortType).IsInEnum();

        // OtherAlias is checked only while MergeOther is true; when it is false, any alias passes,
        // including null.
        RuleFor(x => x.OtherAlias)
            .NotEmpty()
            .When(x => x.MergeOther)
            .WithMessage("OtherAlias is required when MergeOther is true");

        // A count of zero or a negative count fails, so at least one top item must be requested.
        RuleFor(x => x.Count).GreaterThan(0);
    }
}
