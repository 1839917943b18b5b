/*
 * Holds one map layer for JSON; the structure type is written as its enum member name under
 * "type", and the coordinate system goes under the shorter name "coordSystem".
 */
using ZaldeTec.Core.Enums.External;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateGeoLayer
{
    /// <summary>
    /// Key and Name carry no JSON name attribute, so their JSON names come from the serializer's
    /// naming settings.
    /// </summary>
    public string Key { get; init; } = null!;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("type")]
    public ExternalGeoMapVisualizationStructureItemType StructureType { get; init; } = default;

    public string Name { get; init; } = null!;

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; init; } = default;

    [JsonPropertyName("coordSystem")]
    public string CoordinateSystem { get; init; } = null!;

    [JsonPropertyName("opacity")]
    public int Opacity { get; init; } = default;

    [JsonPropertyName("params")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateGeoParameters Params { get; init; } = null!;
}
