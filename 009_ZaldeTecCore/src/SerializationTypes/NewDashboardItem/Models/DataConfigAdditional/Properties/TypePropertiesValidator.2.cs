/*
 * Validates type properties by requiring both a type and a properties value.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;

public sealed class TypePropertiesValidator : AbstractValidator<TypeProperties>
{
    public TypePropertiesValidator()
    {
        // The type must also be a defined member of its enum.
        RuleFor(tp => tp.Type).NotNull().IsInEnum();
        RuleFor(tp => tp.Properties).NotNull();
    }
}
