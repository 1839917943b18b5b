/*
 * Holds a flag for placing measures in rows and an index, both under explicit JSON names.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateMeasuresPosition
{
    [JsonPropertyName("measures_in_rows")]
    public bool MeasuresInRows { get; init; }
    
    [JsonPropertyName("index")]
    public int Index { get; init; } = -1;
}
