/*
 * Holds pivot table settings for a dashboard item response; both properties are left out of the
 * JSON output when null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemPivotTableConfigsResponse
{
    [JsonPropertyName("data_drill")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardItemDrillStateResponse DrillState { get; init; }

    [JsonPropertyName("pivot_measures_position")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardItemMeasuresPositionResponse MeasuresPosition { get; init; }

    /// <summary>
    /// The constructor sets a default measures position (not in rows, index -1), so
    /// MeasuresPosition is written out unless code sets it to null; a payload containing
    /// pivot_measures_position replaces this default.
    /// </summary>
    public ExternalDashboardItemPivotTableConfigsResponse()
    {
        MeasuresPosition = new ExternalDashboardItemMeasuresPositionResponse { MeasuresInRows = false, Index = -1 };
    }
}
