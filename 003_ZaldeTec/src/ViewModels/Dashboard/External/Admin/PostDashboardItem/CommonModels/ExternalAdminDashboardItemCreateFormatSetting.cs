/*
 * Holds one format's settings for JSON, mixing settable values with an init-only relation source
 * field; of these, only the two optional integers can be dropped from the output.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateFormatSetting
{
    [JsonPropertyName("rules")]
    public List<ExternalAdminDashboardItemCreateSettingRule> Rules { get; set; } = new List<ExternalAdminDashboardItemCreateSettingRule>();

    [JsonPropertyName("type")]
    public string Type { get; set; } = null!;

    [JsonPropertyName("id")]
    public int Id { get; set; } = default;

    [JsonPropertyName("relationSourceField")]
    public ExternalAdminDashboardItemCreateRelationSourceField RelationSourceField { get; init; } = null!;

    [JsonPropertyName("func")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Func { get; set; } = default;

    [JsonPropertyName("target")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Target { get; set; } = default;
}
