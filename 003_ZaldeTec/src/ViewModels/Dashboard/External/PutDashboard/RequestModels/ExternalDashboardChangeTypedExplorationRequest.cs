/*
 * Holds the exploration part of a dashboard change: schemes keyed by name, a plain sort order
 * list, and raw graph configs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeTypedExplorationRequest
{
    [JsonPropertyName("data_schemes")]
    public required Dictionary<string, ExternalDashboardChangeExplorationConfigRequest> Schemes {
        get;
        init;
    }

    [JsonPropertyName("plain_exploration_sorting")]
    public required List<string> PlainExplorationSorting { get; init; }

    /// <summary>
    /// Kept as an unbound JsonDocument, which is disposable and owns its parsed buffer.
    /// </summary>
    [JsonPropertyName("flat_graph_configs")]
    public required JsonDocument GraphConfigs { get; init; }
}
