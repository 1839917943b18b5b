/*
 * Record for a reference line's settings. It holds three strings bound by their property names,
 * and a list of conditional formats read through a custom converter under its own JSON key.
 */
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemReferenceLineSettingsResponse
{
    public string Type { get; init; } = default!;

    public string Color { get; init; } = default!;

    public string Value { get; init; } = default!;

    /// <summary>
    /// The converter attribute replaces default list handling, and the JSON key is matched with the
    /// spelling given here.
    /// </summary>
    [JsonConverter(typeof(ExternalDashboardItemReferenceLineConditionalFormatResponseConverter))]
    [JsonPropertyName("conditionalFormating")] // special match
    public List<ExternalDashboardItemConditionalFormatViewModelResponse> ConditionalFormatting { get; init; } = default!;
}
