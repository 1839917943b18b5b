/*
 * Validates dimension config item properties, requiring only a title; null, empty or
 * whitespace-only titles fail.
 */
using FluentValidation;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;

public sealed class DimensionDataConfigItemPropertiesValidator : AbstractValidator<DimensionDataConfigItemProperties>
{
    public DimensionDataConfigItemPropertiesValidator()
    {
        RuleFor(x => x.Title).NotEmpty();
    }
}
