/*
 * Counts of drilled columns and rows for a drill level.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateDrillLevel
{
    [JsonPropertyName("columns")] public int Columns { get; init; }
    [JsonPropertyName("rows")] public int Rows { get; init; }
}
