using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;

/// <summary>
/// Old-style dashboard item as stored and returned: the untyped counterpart of
/// <see cref="DashboardItemViewModelTyped"/>, with the same JSON names.
/// </summary>
public sealed record DashboardItemViewModelOld : DashboardItemBaseViewModelOld
{
    /// <summary>
    /// Left out of the JSON while 0.
    /// </summary>
    [JsonPropertyName("graph_type_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int GraphTypeId { get; set; }

    [JsonPropertyName("dataSetId")]
    public int DataSetId { get; set; }

    [JsonPropertyName("layout")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DashboardItemLayoutViewModel? LayoutViewModel { get; set; }

    /// <summary>
    /// The graph config is carried as raw JSON.
    /// </summary>
    [JsonPropertyName("flat_graph_configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonDocument? FlatGraphConfigs { get; set; }

    [JsonPropertyName("settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonDocument? Settings { get; set; }

    [JsonPropertyName("selectedTabIndex")]
    public int SelectedTabIndex { get; set; }

    [JsonPropertyName("parentId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ParentId { get; set; }

    [JsonPropertyName("parentKey")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentKey { get; set; }

    [JsonPropertyName("key")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Key { get; set; }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("visualizationId")]
    public int? VisualizationId { get; set; }
}
