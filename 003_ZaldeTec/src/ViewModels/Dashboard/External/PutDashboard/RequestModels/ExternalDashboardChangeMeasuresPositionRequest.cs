/*
 * Says whether pivot measures are laid out in rows and at which index.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeMeasuresPositionRequest
{
    [JsonPropertyName("measures_in_rows")]
    public bool MeasuresInRows { get; init; }

    /// <summary>
    /// Index stays -1 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("index")]
    public int Index { get; init; } = -1;
}
