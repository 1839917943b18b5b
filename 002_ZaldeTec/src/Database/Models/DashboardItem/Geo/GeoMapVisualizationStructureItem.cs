/*
 * One geo map layer as stored in JSON. The layer kind is written as its enum name under "type",
 * and the params block is left out when it is null.
 */
using ZaldeTec.Database.Models.DashboardItem.Geo.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.DashboardItem.Geo;
public sealed class GeoMapVisualizationStructureItem
{
    /// <summary>
    /// Key and Name have no JsonPropertyName, so the serializer's naming policy decides their JSON
    /// names.
    /// </summary>
    public string Key { get; set; }

    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GeoMapVisualizationStructureItemType StructureType { get; set; }

    public string Name { get; set; }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }

    [JsonPropertyName("coordSystem")]
    public string CoordinateSystem { get; set; }

    [JsonPropertyName("opacity")]
    public int Opacity { get; set; }

    [JsonPropertyName("params")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Parameters Params { get; set; }
}
