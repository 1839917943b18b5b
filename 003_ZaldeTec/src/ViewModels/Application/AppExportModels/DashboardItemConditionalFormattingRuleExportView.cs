using System.Text.Json;
using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of one rule of a widget's conditional format. Then holds the rule's raw JSON.
/// </summary>
public sealed class DashboardItemConditionalFormattingRuleExportView : IImportable<DashboardItemConditionalFormattingRule>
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

    [JsonPropertyName("minFieldId")]
    public int? MinFieldId { get; set; }

    [JsonPropertyName("maxFieldId")]
    public int? MaxFieldId { get; set; }

    public DashboardItemConditionalFormattingRule Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemConditionalFormattingRule>(this);
    }
}
