/*
 * Describes one geo map layer in a dashboard change request for System.Text.Json. Several
 * properties get fixed JSON names: "type", "sortOrder", "coordSystem", "opacity" and "params".
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeGeoLayerRequest
{
    public string? Key { get; init; }
    /// <summary>
    /// The structure type goes out under the name "type", written as its enum member name rather
    /// than a number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("type")]
    public ExternalGeoMapVisualizationStructureItemType StructureType { get; init; }
    public string? Name { get; init; }
    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; init; }
    [JsonPropertyName("coordSystem")]
    public string? CoordinateSystem { get; init; }
    [JsonPropertyName("opacity")]
    public int Opacity { get; init; }
    /// <summary>
    /// When null, the params object is left out of the written JSON entirely.
    /// </summary>
    [JsonPropertyName("params")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardChangeGeoParametersRequest? Params { get; init; }
}
