/*
 * Defines the output shape of a dashboard item, extending the typed base record with identity,
 * tab, parent, ordering, error and visualization fields. Many members are left out of the written
 * JSON when empty: ints marked WhenWritingDefault are dropped at 0, and nullable ones are dropped
 * at null. OutPutDataConfigAdditional widens the base config with variable controls, uploads,
 * custom value settings and flat sort settings, and the view model puts it in place of the
 * inherited config property.
 */
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.SerializationTypes.DashboardItem;

using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed record DashboardItemViewModelTyped : DashboardItemBaseViewModelTyped
{

    /// <summary>
    /// An item whose Id is still 0 writes no id key at all.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Id { get; set; }

    /// <summary>
    /// A GraphTypeId of 0 is dropped from the output in the same way.
    /// </summary>
    [JsonPropertyName("graph_type_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int GraphTypeId { get; set; }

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

    /// <summary>
    /// The new modifier hides the base property, so code that holds this record as its base type
    /// reads the base member instead. The default instance keeps this key in the output unless it
    /// is set to null.
    /// </summary>
    [JsonPropertyName("data_configs_additional")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public new OutPutDataConfigAdditional? TypedDataConfigAdditional { get; set; } = new();
}

public sealed record OutPutDataConfigAdditional : TypedDataConfigAdditional
{

    [JsonPropertyName("variableControl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public VariableControl? VariableControls { get; set; }

    [JsonPropertyName("uploads")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Uploads { get; set; }



    [JsonPropertyName("custom_values_config")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.CustomTypeProperties>? CustomValuesConfig { get; set; }

    [JsonPropertyName("flatDataSort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public Dictionary<string, Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.SortProperties>? FlatDataSort { get; set; }

}
