/*
 * Describes one geo map layer in an external dashboard response for System.Text.Json. It carries
 * identity, order, coordinate system and opacity, and an optional Params record that holds the
 * layer's detailed settings.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemGeoLayerResponse
{
    public string Key { get; init; }
    
    /// <summary>
    /// StructureType is written under the JSON name "type" as the enum member's name rather than
    /// its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("type")]
    public ExternalGeoMapVisualizationStructureItemType StructureType { get; init; }
    
    public string Name { get; init; }
    
    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; init; }
    
    [JsonPropertyName("coordSystem")]
    public string CoordinateSystem { get; init; }
    
    [JsonPropertyName("opacity")]
    public int Opacity { get; init; }
    
    /// <summary>
    /// When Params is null it is left out of the JSON rather than written as null.
    /// </summary>
    [JsonPropertyName("params")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardItemGeoParametersResponse? Params { get; init; }
}
