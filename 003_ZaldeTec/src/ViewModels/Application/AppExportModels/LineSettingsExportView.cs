using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of the line part of a reference line. ValueFieldId is the exporting server's widget
/// field id; the importer maps it.
/// </summary>
public sealed class LineSettingsExportView : IImportable<LineSettings>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("color")]
    public string Color { get; set; }

    [JsonPropertyName("valueFieldId")]
    public int? ValueFieldId { get; set; }

    [JsonPropertyName("conditionalFormats")]
    public List<LineSettingsConditionalFormatExportView> ConditionalFormats { get; set; } = [];

    public LineSettings Import(IMapper mapper)
    {
        return mapper.Map<LineSettings>(this);
    }
}
