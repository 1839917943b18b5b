/*
 * Wraps sort settings as a typed data-config item, in the same shape as DataTopProperties. The
 * constructor sets the item kind, and DataSortConvertor reads and writes the ISortProperties
 * payload.
 */
using FluentValidation;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed record SortProperties : ITypeDataConfigItem
{
    public SortProperties(TypeDataConfigItemValue type) => Type = type;

    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TypeDataConfigItemValue Type { get; set; }

    /// <summary>
    /// The property's declared type is an interface, so System.Text.Json cannot create it on read
    /// without this converter.
    /// </summary>
    [JsonPropertyName("properties")]
    [JsonConverter(typeof(DataSortConvertor))]
    public ISortProperties Properties { get; set; }
}
