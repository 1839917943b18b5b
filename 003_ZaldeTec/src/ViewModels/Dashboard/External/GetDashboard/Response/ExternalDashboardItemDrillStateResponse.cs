/*
 * Captures a dashboard item's drill-down state: the open column paths, the open row keys and the
 * deepest drill level currently reached.
 */
using System.Text.Json.Serialization;

using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemDrillStateResponse
{
    /// <summary>
    /// This list of lists goes through the custom open-columns converter instead of default
    /// collection handling, so that converter decides its JSON shape.
    /// </summary>
    [JsonPropertyName("open_columns")]
    [JsonConverter(typeof(ExternalDashboardItemOpenColumnsResponseConverter))]
    public List<List<string>> VisibleColumns { get; init; } = default!;

    [JsonPropertyName("open_rows")]
    public List<string> VisibleRowKeys { get; init; } = default!;

    /// <summary>
    /// This reuses the drill-level record, so it holds a column count and a row count.
    /// </summary>
    [JsonPropertyName("max_current_level")]
    public ExternalDashboardItemDrillLevelResponse CurrentMaxDrillLevel { get; init; } = default!;
}
