/*
 * Groups optional pivot table settings: the drill state and where measures are placed.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangePivotTableConfigsRequest
{
    [JsonPropertyName("data_drill")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardChangeDrillStateRequest? DrillState { get; init; }

    /// <summary>
    /// MeasuresPosition starts as a new instance with Index -1, so it is written unless a caller
    /// sets it to null explicitly.
    /// </summary>
    [JsonPropertyName("pivot_measures_position")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardChangeMeasuresPositionRequest? MeasuresPosition { get; init; } =
        new();
}
