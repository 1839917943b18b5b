/*
 * Holds a drill state as a JSON object that pairs a properties type tag with dimension properties,
 * exposed through ITypeProperties.
 */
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

    /// <summary>
    /// Properties has a concrete type here, unlike the interface-typed payloads of the top-N and
    /// sort wrappers, so no custom converter is attached.
    /// </summary>
    [JsonPropertyName("properties")]
    public DimensionDataConfigItemProperties Properties { get; set; }
}
