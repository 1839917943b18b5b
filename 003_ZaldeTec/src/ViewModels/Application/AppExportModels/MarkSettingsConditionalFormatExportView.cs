using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a conditional format of a reference line's mark, with its rules.
/// </summary>
public sealed class MarkSettingsConditionalFormatExportView : IImportable<MarkSettingsConditionalFormat>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("graphConfigKey")]
    public string GraphConfigKey { get; set; }

    [JsonPropertyName("rules")]
    public List<MarkSettingsConditionalFormattingRuleExportView> Rules { get; set; } = [];

    public MarkSettingsConditionalFormat Import(IMapper mapper)
    {
        return mapper.Map<MarkSettingsConditionalFormat>(this);
    }
}
