/*
 * Describes one reference line on a dashboard item: its axis, its sort order, its line and mark
 * settings, and an optional conditional display rule.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemReferenceLineResponse
{
    /// <summary>
    /// Key is excluded from JSON in both directions, so it stays null after deserialization unless
    /// code sets it.
    /// </summary>
    [JsonIgnore]
    public string Key { get; init; }
    public string Axis { get; init; }
    public int SortOrder { get; init; }
    public bool? IsConditionalDisplayEnabled { get; init; }
    public ExternalDashboardItemReferenceLineSettingsResponse Line { get; init; }
    public ExternalDashboardItemReferenceLineMarkSettingsResponse Mark { get; init; }
    [JsonPropertyName("conditionalDisplay")]
    public ExternalDashboardItemConditionalDisplayResponse ConditionalDisplayViewModel { get; init; }
}
