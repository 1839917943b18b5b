using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of the mark (label) part of a reference line.
/// </summary>
public sealed class MarkSettingsExportView : IImportable<MarkSettings>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("titleEnabled")]
    public bool TitleEnabled { get; set; }

    [JsonPropertyName("conditionalTitleFieldId")]
    public int? ConditionalTitleFieldId { get; set; }

    [JsonPropertyName("position")]
    public string Position { get; set; }

    [JsonPropertyName("font")]
    public string Font { get; set; }

    [JsonPropertyName("fontSize")]
    public int FontSize { get; set; }

    [JsonPropertyName("fontColor")]
    public string FontColor { get; set; }

    [JsonPropertyName("backgroundColor")]
    public string BackgroundColor { get; set; }

    [JsonPropertyName("backgroundEnabled")]
    public bool BackgroundEnabled { get; set; }

    [JsonPropertyName("format")]
    public string Format { get; set; }

    [JsonPropertyName("suffix")]
    public string Suffix { get; set; }

    [JsonPropertyName("decimalPlaces")]
    public int DecimalPlaces { get; set; }

    [JsonPropertyName("conditionalFormats")]
    public List<MarkSettingsConditionalFormatExportView> ConditionalFormats { get; set; } = [];

    public MarkSettings Import(IMapper mapper)
    {
        return mapper.Map<MarkSettings>(this);
    }
}
