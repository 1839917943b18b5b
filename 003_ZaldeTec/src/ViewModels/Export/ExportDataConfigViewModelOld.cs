/*
 * Describes an export request: chart type, dashboard, keyed and flat data configs, chart view
 * options, file type and suggested title, and an SQL-mode flag. ExportDataConfigValidator checks
 * only the two ids.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.ViewModels.Export;

public sealed record ExportDataConfigViewModelOld
{
    /// <summary>
    /// [Required] never fails on a non-nullable int, so ExportDataConfigValidator supplies the zero
    /// check for this id and for DashboardId.
    /// </summary>
    [Required]
    [JsonPropertyName("graph_type_id")]
    public int GraphTypeId { get; set; }

    [Required]
    [JsonPropertyName("dashboard_id")]
    public int DashboardId { get; set; }

    [Required]
    [JsonPropertyName("data_configs")]
    public Dictionary<string, DataConfig> DataConfig { get; set; }

    [JsonPropertyName("data_configs_additional")]
    public DataConfigAdditional DataConfigAdditional { get; set; }

    /// <summary>
    /// Настройки для экспорта файла
    /// </summary>
    [JsonPropertyName("file_options")]
    public ExportDataConfigOptions FileOptions { get; set; }

    /// <summary>
    /// Настройки графика
    /// </summary>
    [JsonPropertyName("options")]
    public DashboardItemViewOptionsViewModel ViewOptions { get; set; }

    [JsonPropertyName("flat_data_configs")]
    public Dictionary<string, DataConfigItem> FlatDataConfigs { get; set; }

    [JsonPropertyName("isSqlMode")]
    public bool IsSqlMode { get; set; }
}

/// <summary>
/// Nested under "file_options" in the request above.
/// </summary>
public sealed record ExportDataConfigOptions
{
    /// <summary>
    /// Read and written as the ExportFormat member name, not its number.
    /// </summary>
    [JsonPropertyName("file_type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExportFormat FileType { get; set; }

    [JsonPropertyName("file_suggested_title")]
    public string Title { get; set; }
}

public sealed class ExportDataConfigValidator : AbstractValidator<ExportDataConfigViewModelOld>
{
    public ExportDataConfigValidator()
    {
        // NotEmpty treats 0 as empty, so an omitted graph_type_id or dashboard_id fails here.
        RuleFor(x => x.GraphTypeId).NotEmpty();
        RuleFor(x => x.DashboardId).NotEmpty();
    }
}
