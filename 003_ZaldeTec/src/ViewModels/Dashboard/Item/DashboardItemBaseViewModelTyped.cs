/*
 * Shapes a dashboard item for JSON under snake_case keys: a title, typed data configs keyed by
 * name, additional config, flat configs, settings, layout and a raw graph config document. Each
 * TypedDataConfig pairs a schema type with a list of items. Each item pairs a property type with
 * polymorphic properties handled by DataConfigItemPropertiesConverter. Enums travel as names
 * rather than numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.ViewModels.Dashboard.Item;

/// <summary>
/// New View Model for dashboard items
/// </summary>
public record DashboardItemBaseViewModelTyped
{
    [JsonPropertyName("title")] public string Title { get; set; }

    /// <summary>
    /// A model that contains data definitions that defines the structure of configs.
    /// </summary>
    /// <remarks>
    /// This needs to be in a dictionary with data config and a value as a list. Serialization thing.
    /// </remarks>
    [JsonPropertyName("data_configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, TypedDataConfig> TypedDataConfig { get; set; }

    [JsonPropertyName("data_configs_additional")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypedDataConfigAdditional TypedDataConfigAdditional { get; set; }

    [JsonPropertyName("flat_data_configs")]
    public Dictionary<string, TypeProperties> FlatDataConfigs { get; set; }

    [JsonPropertyName("settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SettingActions SettingActions { get; set; }

    [JsonPropertyName("layout")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DashboardItemLayoutViewModel LayoutViewModel { get; set; }

    /// <summary>
    /// As a JsonDocument, any JSON shape passes through without a fixed model.
    /// </summary>
    [JsonPropertyName("flat_graph_configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonDocument FlatGraphConfigs { get; set; }
}

public sealed class TypedDataConfig
{
    /// <summary>
    /// The backing field lets the setter swap null for an empty list.
    /// </summary>
    private List<TypedDataConfigItem> _data;

    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GraphDataConfigSchemaType Type { get; set; }

    [JsonPropertyName("data")]
    public List<TypedDataConfigItem> Data
    {
        get => _data;
        // A null value, whether a JSON null, a missing key or a null constructor argument, becomes
        // an empty list, so Data is never null after construction.
        set => _data = value ?? new List<TypedDataConfigItem>();
    }

    /// <summary>
    /// System.Text.Json matches these parameters to the Type and Data properties by name, so
    /// renaming them breaks deserialization.
    /// </summary>
    public TypedDataConfig(GraphDataConfigSchemaType type, List<TypedDataConfigItem> data)
    {
        Type = type;
        Data = data;
    }
}

public sealed class TypedDataConfigItem
{
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TypePropertiesValue Type { get; set; }

    [JsonPropertyName("properties")]
    [JsonConverter(typeof(DataConfigItemPropertiesConverter))]
    public AbstractFieldDataConfigItemProperties Properties { get; set; }

    public TypedDataConfigItem(TypePropertiesValue type, AbstractFieldDataConfigItemProperties properties)
    {
        Type = type;
        Properties = properties;
    }
}
