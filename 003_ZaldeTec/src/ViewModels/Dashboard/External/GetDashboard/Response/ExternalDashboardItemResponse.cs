/*
 * Describes one dashboard item as exchanged in JSON, with both snake_case and camelCase keys. Data
 * configs appear twice, as a typed map with extras and as a flat map, while graph configs stay an
 * unparsed JsonDocument. Most optional members are skipped on write when null or zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemResponse
{
    [JsonPropertyName("title")] public string? Title { get; init; }

    [JsonPropertyName("data_configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ExternalDashboardItemDataConfigResponse>? TypedDataConfig { get; init; }

    [JsonPropertyName("data_configs_additional")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardItemDataConfigAdditionalResponse? TypedDataConfigAdditional { get; init; }

    /// <summary>
    /// This map has no ignore attribute, unlike the typed configs, so the serializer options decide
    /// whether null is written.
    /// </summary>
    [JsonPropertyName("flat_data_configs")]
    public Dictionary<string, ExternalDashboardItemTypePropertiesResponse> FlatDataConfigs { get; init; } = null!;

    [JsonPropertyName("settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardItemSettingActionsResponse? SettingActions { get; init; }

    [JsonPropertyName("layout")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalDashboardItemLayoutResponse? LayoutViewModel { get; init; }

    /// <summary>
    /// JsonDocument keeps the graph config as raw JSON and is IDisposable, so the record's holder
    /// must release it.
    /// </summary>
    [JsonPropertyName("flat_graph_configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonDocument? FlatGraphConfigs { get; init; }

    /// <summary>
    /// WhenWritingDefault drops the key when the value is 0, so an item without an id writes no
    /// "id".
    /// </summary>
    [JsonPropertyName("id")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Id { get; init; }

    [JsonPropertyName("graph_type_id")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int GraphTypeId { get; init; }

    /// <summary>
    /// Has no ignore attribute, so a 0 here follows the serializer options.
    /// </summary>
    [JsonPropertyName("selectedTabIndex")] public int SelectedTabIndex { get; init; }

    [JsonPropertyName("parentId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ParentId { get; init; }

    [JsonPropertyName("parentKey")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentKey { get; init; }

    [JsonPropertyName("key")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Key { get; init; }

    [JsonPropertyName("sortOrder")] public int SortOrder { get; init; }

    [JsonPropertyName("error")] public string Error { get; init; } = null!;

    /// <summary>
    /// Has no ignore attribute, unlike ParentId, so writing null depends on the serializer options.
    /// </summary>
    [JsonPropertyName("visualizationId")] public int? VisualizationId { get; init; }
}
