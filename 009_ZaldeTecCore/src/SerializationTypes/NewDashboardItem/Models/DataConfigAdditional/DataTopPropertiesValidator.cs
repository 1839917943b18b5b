/*
 * Checks that a top-N data config entry is tagged with the top type and carries a properties
 * object.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class DataTopPropertiesValidator : AbstractValidator<DataTopProperties>
{
    public DataTopPropertiesValidator()
    {
        // IsInEnum rejects numeric values that are not defined in the enum, and Equal then allows
        // only the top member.
        RuleFor(dtp => dtp.Type).IsInEnum().Equal(TypeDataConfigItemValue.top);

        RuleFor(dtp => dtp.Properties).NotNull();
    }
}
