/*
 * JSON shape of a pivot-style drill state: which columns and rows are open, and the deepest level
 * reached.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateDrillState
{
    /// <summary>
    /// The custom converter produces a list of string lists for open_columns.
    /// </summary>
    [JsonPropertyName("open_columns")]
    [JsonConverter(typeof(StringOrStringArrayToListOfListConverter))]
    public List<List<string>>? VisibleColumns { get; init; }
    
    [JsonPropertyName("open_rows")] public List<string>? VisibleRowKeys { get; init; }
    
    [JsonPropertyName("max_current_level")]
    public ExternalAdminDashboardItemCreateDrillLevel? CurrentMaxDrillLevel { get; init; }
}
