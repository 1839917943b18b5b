/*
 * Validates a filter data-config item, requiring the filter enum value and non-null Properties.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class DataFilterPropertiesValidator : AbstractValidator<DataFilterProperties>
{
    public DataFilterPropertiesValidator()
    {
        // With no stop cascade, an undefined enum value fails both checks and reports two errors.
        RuleFor(dtp => dtp.Type).IsInEnum().Equal(TypeDataConfigItemValue.filter);
        RuleFor(dtp => dtp.Properties).NotNull();
    }
}
