/*
 * Holds the row and column counts of a drill level, mapped from the integer keys "columns" and
 * "rows". A missing key leaves its count at 0.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemDrillLevelResponse
{
    [JsonPropertyName("columns")]
    public int Columns { get; init; }

    [JsonPropertyName("rows")]
    public int Rows { get; init; }
}
