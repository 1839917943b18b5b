/*
 * One entry in a scheme, linking a data-config item key to an enabled flag and optional settings.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateExplorationItemData
{
    [JsonPropertyName("dataConfigItemKey")] public string? DataConfigItemKey { get; init; }
    
    [JsonPropertyName("enabled")]
    public bool IsEnabled { get; init; }
    
    [JsonPropertyName("settings")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalAdminDashboardItemCreateDataConfigItemSettings? Settings { get; init; }
}
