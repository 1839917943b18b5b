/*
 * Pairs a string-keyed map of data-config items with a list of current keys for JSON; both stay
 * null if the input lacks them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateExtraHint
{
    [JsonPropertyName("flat_data_configs")]
    public Dictionary<string, ExternalAdminDashboardItemCreateDataConfigItem> FlatDataConfigs { get; init; } = null!;

    [JsonPropertyName("current_keys")]
    public List<string> CurrentKeys { get; init; } = null!;
}
