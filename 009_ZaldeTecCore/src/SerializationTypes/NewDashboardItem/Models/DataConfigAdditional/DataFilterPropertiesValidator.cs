/*
 * Validates DataFilterProperties with FluentValidation: Type must equal the filter member and
 * Properties must be non-null.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class DataFilterPropertiesValidator : AbstractValidator<DataFilterProperties>
{
    public DataFilterPropertiesValidator()
    {
        // IsInEnum rejects undefined numeric values before Equal narrows the accepted value to
        // filter alone.
        RuleFor(dtp => dtp.Type).IsInEnum().Equal(TypeDataConfigItemValue.filter);
        RuleFor(dtp => dtp.Properties).NotNull();
    }
}
