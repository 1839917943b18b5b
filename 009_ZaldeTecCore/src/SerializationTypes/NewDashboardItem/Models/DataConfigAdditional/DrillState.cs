using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed record DrillStateProperties : ITypeProperties
{
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TypePropertiesValue Type { get; set; }

    [JsonPropertyName("properties")]
    public DimensionDataConfigItemProperties Properties { get; set; }
}

public sealed class DrillStateValidator : AbstractValidator<DrillStateProperties>
{
    public DrillStateValidator()
    {
        // Only field is accepted as the drill-state type.
        RuleFor(ad => ad.Type)
            .Equal(TypePropertiesValue.field);

        RuleFor(ad => ad.Properties)
            .NotNull();
        // A null Properties is reported once by the rule above, and the dimension rules run only
        // when an object is present.
        RuleFor(ad => ad.Properties)
            .SetValidator(new DimensionDataConfigItemPropertiesValidator())
            .When(ad => ad.Properties is not null);
    }
}
