/*
 * JSON-bound properties of a dimension field, adding an optional id and title to the shared field
 * properties.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;

public record DimensionDataConfigItemProperties : AbstractFieldDataConfigItemProperties,
    ITitle
{
    [property: JsonPropertyName("id")] public int? Id { get; set; }

    [property: JsonPropertyName("title")] public string? Title { get; set; }

    /// <summary>
    /// Without a JsonPropertyName, this serializes under its C# name unless the serializer options
    /// set a naming policy.
    /// </summary>
    public bool IsDrillField { get; set; }
}
