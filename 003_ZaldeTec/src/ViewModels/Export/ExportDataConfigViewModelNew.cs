/*
 * Carries the settings of an export request: graph type and dashboard ids, named data
 * configurations, additional and flattened configurations, file and view options, and an SQL-mode
 * flag. Each property is bound to a fixed JSON key through JsonPropertyName, and three carry
 * [Required] for DataAnnotations validation.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.ViewModels.Export;

public sealed record ExportDataConfigViewModelNew
{
    [Required] [JsonPropertyName("graph_type_id")]
    public int GraphTypeId { get; set; }
    
    [Required] [JsonPropertyName("dashboard_id")]
    public int DashboardId { get; set; }

    [Required] [JsonPropertyName("data_configs")]
    public Dictionary<string, TypedDataConfig> DataConfig { get; set; }
    
    [JsonPropertyName("data_configs_additional")]
    public TypedDataConfigAdditional DataConfigAdditional { get; set; }
    
    [JsonPropertyName("file_options")]
    public ExportDataConfigOptions FileOptions { get; set; }
    
    [JsonPropertyName("options")]
    public DashboardItemViewOptionsViewModel ViewOptions { get; set; }
    
    [JsonPropertyName("flat_data_configs")]
    public Dictionary<string, TypeProperties> FlatDataConfigs { get; set; }
    
    /// <summary>
    /// This wire key is camelCase, unlike the snake_case keys above, so the JSON must use exactly
    /// isSqlMode.
    /// </summary>
    [JsonPropertyName("isSqlMode")]
    public bool IsSqlMode { get; set; }
}
