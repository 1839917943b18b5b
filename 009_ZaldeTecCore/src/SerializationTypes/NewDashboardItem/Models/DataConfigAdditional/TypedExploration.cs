/*
 * Holds an exploration payload made of named data schemes, an ordered list of names under
 * plain_exploration_sorting, and graph configs kept as raw, untyped JsonDocument.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional
{
    public sealed record TypedExploration
    {
        [JsonPropertyName("data_schemes")]
        public Dictionary<string, ExplorationConfigItem> Schemes { get; set; }
        [JsonPropertyName("plain_exploration_sorting")]
        public List<string> PlainExplorationSorting { get; set; }

        [JsonPropertyName("flat_graph_configs")]
        public JsonDocument GraphConfigs { get; set; }
    }
}
