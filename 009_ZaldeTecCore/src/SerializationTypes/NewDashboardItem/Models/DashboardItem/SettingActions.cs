/*
 * JSON shapes for a dashboard item's setting actions: a wrapper with an optional list of entries,
 * each holding an id and a type string.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DashboardItem;

public sealed record SettingActions
{
    [JsonPropertyName("action")]
    public List<SettingAction>? Action { get; set; }
}

public sealed record SettingAction
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }
}
