/*
 * One data scheme in an exploration: its type, stored as an enum name, and its list of entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateExplorationItem
{
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalGraphDataConfigSchemaType Type { get; init; }
    
    [JsonPropertyName("data")]
    public List<ExternalAdminDashboardItemCreateExplorationItemData>? Data { get; init; }
}
