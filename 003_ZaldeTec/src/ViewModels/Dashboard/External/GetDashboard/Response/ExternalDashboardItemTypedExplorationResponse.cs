/*
 * Collects an exploration's scheme configs by string key, an ordered list of strings, and graph
 * configs kept as untyped JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemTypedExplorationResponse
{
    [JsonPropertyName("data_schemes")]
    public required Dictionary<string, ExternalDashboardItemExplorationConfigResponse> Schemes { get; init;  }

    [JsonPropertyName("plain_exploration_sorting")]
    public required List<string> PlainExplorationSorting { get; init;  }

    /// <summary>
    /// JsonDocument holds pooled buffers and is disposable, so they are released only when it is
    /// disposed.
    /// </summary>
    [JsonPropertyName("flat_graph_configs")]
    public required JsonDocument GraphConfigs { get; init;  }
}
