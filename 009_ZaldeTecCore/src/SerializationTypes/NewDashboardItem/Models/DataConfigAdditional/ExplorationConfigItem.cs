/*
 * JSON model for an exploration config: a schema type, and a list of entries that each carry a
 * data config item key, an enabled flag and optional settings holding a width. A null settings
 * object or null width is left out of written JSON.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed record ExplorationConfigItem
{
    /// <summary>
    /// Read and written as the enum member's name string, not its number.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GraphDataConfigSchemaType Type { get; set; }

    [JsonPropertyName("data")]
    public List<ExplorationConfigItemData> Data { get; set; }
}

public sealed record ExplorationConfigItemData
{
    [JsonPropertyName("dataConfigItemKey")]
    public string DataConfigItemKey { get; set; }

    [JsonPropertyName("enabled")]
    public bool IsEnabled { get; set; }

    [JsonPropertyName("settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExplorationSettings? Settings { get; set; }
}

public sealed record ExplorationSettings
{
    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Width { get; set; }
}
