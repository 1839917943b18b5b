/*
 * Validates a relation condition that refers to a field: it needs both a field id and an alias.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;

public sealed class RelationEnabledConditionFieldValidator : AbstractValidator<RelationEnabledConditionField>
{
    public RelationEnabledConditionFieldValidator()
    {
        RuleFor(x => x.FieldId).NotNull();
        // Whitespace-only aliases fail too.
        RuleFor(x => x.Alias).NotEmpty();
    }
}
