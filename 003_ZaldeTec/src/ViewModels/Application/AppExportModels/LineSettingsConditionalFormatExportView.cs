using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a conditional format of a reference line's line, with its rules.
/// </summary>
public sealed class LineSettingsConditionalFormatExportView : IImportable<LineSettingsConditionalFormat>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("graphConfigKey")]
    public string GraphConfigKey { get; set; }

    [JsonPropertyName("rules")]
    public List<LineSettingsConditionalFormattingRuleExportView> Rules { get; set; } = [];

    public LineSettingsConditionalFormat Import(IMapper mapper)
    {
        return mapper.Map<LineSettingsConditionalFormat>(this);
    }
}
