/*
 * Wraps a top-N setting as a typed data-config item. Type records the item kind, and Properties
 * holds an IDataTopN whose concrete type DataTopConvertor handles in JSON.
 */
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed record DataTopProperties : ITypeDataConfigItem
{
    /// <summary>
    /// This is the only constructor, so System.Text.Json binds the JSON type value to its parameter
    /// when deserializing.
    /// </summary>
    public DataTopProperties(TypeDataConfigItemValue type) => Type = type;

    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TypeDataConfigItemValue Type { get; set; }

    [JsonConverter(typeof(DataTopConvertor))]
    [JsonPropertyName("properties")]
    public IDataTopN Properties { get; set; }
}
