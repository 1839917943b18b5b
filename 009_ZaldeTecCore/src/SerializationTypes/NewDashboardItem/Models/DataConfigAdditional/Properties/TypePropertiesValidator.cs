/*
 * Validation rules that require both the type and the properties to be set.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;

public sealed class TypePropertiesValidator : AbstractValidator<TypeProperties>
{
    public TypePropertiesValidator()
    {
        // IsInEnum also rejects numeric values that match no declared enum member.
        this.RuleFor(tp => tp.Type).NotNull().IsInEnum();

        this.RuleFor(tp => tp.Properties).NotNull();
    }
}
