/*
 * Holds optional exploration settings, which here contain only a width.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemExplorationSettingsResponse
{
    /// <summary>
    /// A null Width is left out of the output, so "width" appears only when it has a value.
    /// </summary>
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Width { get; init; }
}
