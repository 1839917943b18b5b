using System.Text.Json;
using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of one rule of a reference line's line conditional format.
/// </summary>
public sealed class LineSettingsConditionalFormattingRuleExportView : IImportable<LineSettingsConditionalFormattingRule>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("key")]
    public string Key { get; set; }

    [JsonPropertyName("then")]
    public JsonDocument Then { get; set; }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }

    [JsonPropertyName("sourceFieldId")]
    public int SourceFieldId { get; set; }

    public LineSettingsConditionalFormattingRule Import(IMapper mapper)
    {
        return mapper.Map<LineSettingsConditionalFormattingRule>(this);
    }
}
