/*
 * Describes one field of a dashboard item in export JSON: its schema type, data key and title, an
 * optional dimension or measure, and optional per-field settings for top-N, extra hints, KPI,
 * pivot, heat map and sort. Import hands the whole object to AutoMapper, which builds the
 * DashboardItemField from it.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Models.Enums;
using System.Text.Json.Serialization;
using ZaldeTec.Automapper.Converters.PivotDataSettings;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemFieldExportView : IImportable<DashboardItemField>
{
    /// <summary>
    /// Required here is the DataAnnotations validation attribute, which a validator checks; the
    /// JSON serializer itself does not enforce it.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("type")]
    public GraphDataConfigSchemaType Type { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("flatDataKey")]
    public string FlatDataKey { get; set; }

    /// <summary>
    /// These four dimension and measure properties carry no JsonPropertyName, so their JSON names
    /// follow the serializer options in use.
    /// </summary>
    public int? DashboardItemDimensionId { get; set; }

    public DashboardItemDimensionExportView? DashboardItemDimension { get; set; }

    public int? DashboardItemMeasureId { get; set; }

    public DashboardItemMeasureExportView? DashboardItemMeasure { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("topN")]
    public DashboardItemTopNExportView? TopN { get; set; }

    [JsonPropertyName("extraHint")]
    public DashboardItemExtraHintExportView? ExtraHint { get; set; }

    [JsonPropertyName("kpiDataSettings")]
    public DashboardItemKpiDataSettingsExportView? KpiDataSettings { get; set; }

    /// <summary>
    /// PivotDataSettingsConverter reads and writes this list in place of the serializer's default
    /// list handling. The sort list below likewise goes through DashboardItemSortsConverter.
    /// </summary>
    [JsonPropertyName("pivotDataSettings")]
    [JsonConverter(typeof(PivotDataSettingsConverter))]
    public List<DashboardItemPivotDataSettingsExportView>? PivotDataSettings { get; set; }

    [JsonPropertyName("heatMapDataSettings")]
    public DashboardItemHeatMapDataSettingsExportView? HeatMapDataSettings { get; set; }

    [JsonPropertyName("sort")]
    [JsonConverter(typeof(Automapper.Converters.DashboardItemSorts.DashboardItemSortsConverter))]
    public List<DashboardItemSortExportView>? Sort { get; set; }

    [JsonPropertyName("order")]
    public int? Order { get; set; }

    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("isSystem")]
    public bool IsSystem { get; set; }

    public DashboardItemField Import(IMapper mapper)
            => mapper.Map<DashboardItemField>(this);
}
