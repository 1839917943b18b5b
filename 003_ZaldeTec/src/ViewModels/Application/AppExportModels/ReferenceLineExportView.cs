using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a widget's reference line with its line, mark and optional conditional display.
/// The ids are the exporting server's ids; the importer maps them to the new ones.
/// </summary>
public sealed class ReferenceLineExportView : IImportable<ReferenceLine>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("dashboardItemId")]
    public int DashboardItemId { get; set; }

    [JsonPropertyName("key")]
    public string Key { get; set; }

    [JsonPropertyName("axis")]
    public string Axis { get; set; }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }

    [JsonPropertyName("isConditionalDisplayEnabled")]
    public bool IsConditionalDisplayEnabled { get; set; }

    [JsonPropertyName("line")]
    public LineSettingsExportView Line { get; set; }

    [JsonPropertyName("mark")]
    public MarkSettingsExportView Mark { get; set; }

    [JsonPropertyName("conditionalDisplay")]
    public ReferenceLineConditionalDisplayExportView? ConditionalDisplay { get; set; }

    public ReferenceLine Import(IMapper mapper)
    {
        return mapper.Map<ReferenceLine>(this);
    }
}
