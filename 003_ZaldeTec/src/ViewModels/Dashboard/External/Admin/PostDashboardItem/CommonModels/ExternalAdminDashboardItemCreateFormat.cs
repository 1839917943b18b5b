/*
 * Pairs a string key with its format settings under the JSON names "key" and "settings"; both stay
 * null until assigned or deserialized.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateFormat
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = null!;

    [JsonPropertyName("settings")]
    public ExternalAdminDashboardItemCreateFormatSetting Settings { get; init; } = null!;
}
