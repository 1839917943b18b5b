/*
 * Exploration payload: named data schemes, an ordering list and graph configs kept as raw JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateExploration
{
    [JsonPropertyName("data_schemes")]
    public Dictionary<string, ExternalAdminDashboardItemCreateExplorationItem>? Schemes { get; init; }
    
    [JsonPropertyName("plain_exploration_sorting")]
    public List<string>? PlainExplorationSorting { get; init; }
    
    [JsonPropertyName("flat_graph_configs")]
    public JsonDocument? GraphConfigs { get; init; }
}
