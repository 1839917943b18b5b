/*
 * Wraps DataFilters as a typed data-config item. The constructor tags it as a filter, and its
 * properties go through DataFiltersConverter.
 */
namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

using Convertor;
using Enums;
using Interface;
using System.Text.Json.Serialization;

public sealed record DataFilterProperties : ITypeDataConfigItem
{
    public DataFilterProperties(DataFilters properties)
    {
        Type = TypeDataConfigItemValue.filter;
        Properties = properties;
    }

    /// <summary>
    /// JsonStringEnumConverter writes the enum member's name, such as filter, instead of its
    /// numeric value.
    /// </summary>
    [property: JsonPropertyName("type"), JsonConverter(typeof(JsonStringEnumConverter))]
    public TypeDataConfigItemValue Type { get; set; }

    [property: JsonPropertyName("properties"), JsonConverter(typeof(DataFiltersConverter))]
    public DataFilters Properties { get; set; }
}
