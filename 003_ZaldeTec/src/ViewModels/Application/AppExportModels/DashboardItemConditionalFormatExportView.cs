using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a widget's conditional format with its rules.
/// </summary>
public sealed class DashboardItemConditionalFormatExportView : IImportable<DashboardItemConditionalFormat>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("graphConfigKey")]
    public string GraphConfigKey { get; set; }

    [JsonPropertyName("target")]
    public ConditionalFormatTargets Target { get; set; }

    [JsonPropertyName("targetFieldId")]
    public int? TargetFieldId { get; set; }

    [JsonPropertyName("dashboardItemId")]
    public int DashboardItemId { get; set; }

    [JsonPropertyName("rules")]
    public List<DashboardItemConditionalFormattingRuleExportView> Rules { get; set; } = [];

    public DashboardItemConditionalFormat Import(IMapper mapper)
    {
        return mapper.Map<DashboardItemConditionalFormat>(this);
    }
}
