/*
 * A record holding one required string, read and written under the JSON name "formula".
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateConditionalDisplay {

    [JsonPropertyName("formula")]
    public required string Source { get; init; }

}
