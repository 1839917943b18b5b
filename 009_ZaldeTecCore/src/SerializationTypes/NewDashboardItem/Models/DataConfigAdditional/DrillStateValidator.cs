/*
 * Validates a drill state entry: it must be typed as a field and must have properties, which are
 * then checked by the dimension property validator.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class DrillStateValidator : AbstractValidator<DrillStateProperties>
{
    public DrillStateValidator()
    {
        RuleFor(ad => ad.Type).Equal(TypePropertiesValue.field);
        RuleFor(ad => ad.Properties).NotNull();
        // The When guard keeps the nested dimension rules off a null Properties, so a null is
        // reported only by the NotNull rule above.
        RuleFor(ad => ad.Properties).SetValidator(new DataConfig.DimensionDataConfigItemPropertiesValidator())
			.When(ad=>ad.Properties != null);
    }
}
