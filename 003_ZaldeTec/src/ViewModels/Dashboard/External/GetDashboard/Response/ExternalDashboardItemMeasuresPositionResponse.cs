/*
 * Where measures are placed: a flag for rows and an integer index, both serialized under
 * snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemMeasuresPositionResponse
{
    [JsonPropertyName("measures_in_rows")]
    public required bool MeasuresInRows { get; init; }
        
    [JsonPropertyName("index")]
    public required int Index { get; init; } = -1;
}
