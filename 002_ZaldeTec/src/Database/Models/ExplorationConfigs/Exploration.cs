/*
 * Exploration settings as JSON, with snake_case JSON names mapped onto the C# properties by
 * attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.Database.Models.ExplorationConfigs;

public sealed class Exploration
{
    [JsonPropertyName("data_schemes")]
    public Dictionary<string, ExplorationConfigItem> Schemes { get; set; }
    
    [JsonPropertyName("plain_exploration_sorting")]
    public List<String> PlainExplorationSorting { get; set; }
    
    /// <summary>
    /// Graph configs stay a raw JsonDocument, so their inner structure is never checked.
    /// </summary>
    [JsonPropertyName("flat_graph_configs")]
    public JsonDocument GraphConfigs { get; set; }
}
