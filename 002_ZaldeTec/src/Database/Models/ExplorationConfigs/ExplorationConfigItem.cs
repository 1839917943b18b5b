/*
 * JSON shape of one exploration data scheme: a schema type plus a list of items, each naming a
 * data config key, an enabled flag and optional settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.ExplorationConfigs;

public sealed class ExplorationConfigItem
{
    /// <summary>
    /// The converter reads and writes Type as the enum member name, not its number.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GraphDataConfigSchemaType Type { get; set; }
    
    [JsonPropertyName("data")]
    public List<ExplorationConfigItemData> Data { get; set; }
}

public sealed class ExplorationConfigItemData
{
    [JsonPropertyName("dataConfigItemKey")]
    public string DataConfigItemKey { get; set; }
    
    [JsonPropertyName("enabled")]
    public bool IsEnabled { get; set; }
    
    /// <summary>
    /// A null Settings is left out of written JSON instead of appearing as null.
    /// </summary>
    [JsonPropertyName("settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DataConfigItemSettings? Settings { get; set; }
}
