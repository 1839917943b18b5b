/*
 * Describes one dashboard item in a change request as JSON, covering its title, typed and flat
 * data configs, settings, layout, raw graph configs, ids and place under a parent. Most optional
 * members are left out of the output when null or default rather than written as null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    public sealed record ExternalDashboardChangeItemRequest
    {
        [JsonPropertyName("title")]
        public string Title { get; init; }

        /// <summary>
        /// Typed data configs keyed by string; omitted from output when null.
        /// </summary>
        [JsonPropertyName("data_configs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, ExternalDashboardChangeDataConfigRequest> TypedDataConfig { get; init; }

        [JsonPropertyName("data_configs_additional")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalDashboardChangeDataConfigAdditionalRequest TypedDataConfigAdditional { get; init; }

        /// <summary>
        /// Has no ignore condition, so a null value is written as "flat_data_configs": null.
        /// </summary>
        [JsonPropertyName("flat_data_configs")]
        public Dictionary<string, ExternalDashboardChangeTypePropertiesRequest> FlatDataConfigs { get; init; }

        [JsonPropertyName("settings")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalDashboardChangeSettingActionsRequest SettingActions { get; init; }

        [JsonPropertyName("layout")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExternalDashboardChangeLayoutRequest LayoutViewModel { get; init; }

        /// <summary>
        /// Kept as a raw JSON document, so its shape is not bound to any typed model.
        /// </summary>
        [JsonPropertyName("flat_graph_configs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public JsonDocument FlatGraphConfigs { get; init; }

        /// <summary>
        /// WhenWritingDefault drops the value 0, so an item with Id 0 is written with no "id" key.
        /// </summary>
        [JsonPropertyName("id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Id { get; init; }

        /// <summary>
        /// Like Id, a GraphTypeId of 0 is left out of the output.
        /// </summary>
        [JsonPropertyName("graph_type_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int GraphTypeId { get; init; }

        /// <summary>
        /// Always written, even when 0, because no ignore condition applies.
        /// </summary>
        [JsonPropertyName("selectedTabIndex")]
        public int SelectedTabIndex { get; init; }

        [JsonPropertyName("parentId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? ParentId { get; init; }

        [JsonPropertyName("parentKey")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ParentKey { get; init; }

        [JsonPropertyName("key")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Key { get; init; }

        [JsonPropertyName("sortOrder")]
        public int SortOrder { get; init; }

        /// <summary>
        /// Written as null when unset, since it has no ignore condition.
        /// </summary>
        [JsonPropertyName("error")]
        public string Error { get; init; }

        /// <summary>
        /// Nullable and without an ignore condition, so an unset value is written as null.
        /// </summary>
        [JsonPropertyName("visualizationId")]
        public int? VisualizationId { get; init; }
    }
}
