/*
 * Validates a formula-based relation condition, needing an id, formula text and an explicitly set
 * SQL mode flag.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;

public sealed class RelationEnabledConditionFormulaValidator : AbstractValidator<RelationEnabledConditionFormula>
{
    public RelationEnabledConditionFormulaValidator()
    {
        RuleFor(x => x.Id).NotNull();
        RuleFor(x => x.Formula).NotEmpty();
        // A set flag passes whether it is true or false.
        RuleFor(x => x.IsSqlMode).NotNull();
    }
}
