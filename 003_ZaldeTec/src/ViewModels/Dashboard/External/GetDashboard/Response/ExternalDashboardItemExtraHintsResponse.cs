/*
 * Holds extra hints for a dashboard item: a list of current keys and a keyed map of type
 * properties.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemExtraHintsResponse
{
    /// <summary>
    /// Both collections start empty, so a missing key gives an empty collection instead of null.
    /// ExtraHintsValue can be reassigned after construction.
    /// </summary>
    [JsonPropertyName("current_keys")]
    public List<string> CurrentKeys { get; init; } = [];

    /// <summary>
    /// FlatDataConfigs value
    /// </summary>
    [JsonPropertyName("flat_data_configs")]
    public Dictionary<string, ExternalDashboardItemTypePropertiesResponse> ExtraHintsValue { get; set; } = [];
}
