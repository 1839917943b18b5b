/*
 * Request body sent to create a dashboard item, serialized with System.Text.Json and with a wire
 * name set on most properties. JsonIgnore conditions drop optional values: WhenWritingDefault
 * drops an int equal to 0, and WhenWritingNull drops a null reference or null int?. Id, Title,
 * DataSetId, Error and VisualizationId have no JsonPropertyName, so their names follow the
 * serializer options' naming policy.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem;

public sealed record ExternalAdminDashboardItemCreateItemRequest
{
    /// <summary>
    /// An Id of 0 is left out of the JSON, so a new item is sent with no id property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Id { get; init; }

    public string Title { get; init; } = null!;

    /// <summary>
    /// Формируются данные на сервере из FlatDataConfigs, по этому каждый раз при запросе улетает null, и нет смысла делать Deserialize
    /// </summary>
    [JsonPropertyName("data_configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ExternalAdminDashboardItemCreateDataConfig>? DataConfigs { get; init; }

    /// <summary>
    /// The default is a new instance, so this object is written unless a caller sets it to null.
    /// </summary>
    [JsonPropertyName("data_configs_additional")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateDataConfigAdditional? DataConfigAdditional { get; init; } = new ();

    /// <summary>
    /// Has no ignore condition, so it is always written; if a caller never sets it, it goes out as
    /// JSON null.
    /// </summary>
    [JsonPropertyName("flat_data_configs")]
    public Dictionary<string, ExternalAdminDashboardItemCreateDataConfigItem> FlatDataConfigs { get; init; } = null!;

    [JsonPropertyName("layout")]
    public ExternalAdminDashboardItemCreateLayout LayoutViewModel { get; init; } = null!;

    /// <summary>
    /// A GraphTypeId of 0 is left out, the same as Id and DataSetId.
    /// </summary>
    [JsonPropertyName("graph_type_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int GraphTypeId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int DataSetId { get; init; }

    /// <summary>
    /// JsonDocument holds arbitrary JSON, which is written as it stands; Settings below works the
    /// same way.
    /// </summary>
    [JsonPropertyName("flat_graph_configs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonDocument? FlatGraphConfigs { get; init; }

    [JsonPropertyName("settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonDocument? Settings { get; init; }

    /// <summary>
    /// Может быть 0, но JsonIgnore пропускает только null
    /// </summary>
    [JsonPropertyName("parentId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ParentId { get; init; }

    /// <summary>
    /// На текущий момент что-то не используется на бекенде, но изменение его влияет на пейдж фоллоу поинтер, по этому отправляем.
    /// </summary>
    [JsonPropertyName("selectedTabIndex")]
    public int SelectedTabIndex { get; init; }

    [JsonPropertyName("parentKey")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentKey { get; init; }

    [JsonPropertyName("key")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Key { get; init; }

    /// <summary>
    /// Has no ignore condition, so a sort order of 0 is still written.
    /// </summary>
    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; init; }

    /// <summary>
    /// Error and VisualizationId have no ignore condition, so they are written as null when unset.
    /// </summary>
    public string? Error { get; init; }

    public int? VisualizationId { get; init; }
}
