/*
 * A record pairing a type enum with custom-value formula properties, serialized as "type" and
 * "properties".
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties
{
    public sealed record CustomTypeProperties(
        TypePropertiesValue Type,
        [property: JsonPropertyName("properties")]
        CustomValueMeasureFormulaDataConfigItemProperties Properties) : ITypeProperties
    {
        /// <summary>
        /// The positional Type parameter only initializes this declared property, which carries the
        /// JSON name and writes the enum as its member name, not its number.
        /// </summary>
        [JsonPropertyName("type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public TypePropertiesValue Type { get; set; } = Type;
    }
}
