/*
 * Describes the label (mark) drawn for a reference line: whether it is shown, its title, styling,
 * number formatting and conditional formatting rules. Properties without a JsonPropertyName take
 * their JSON names from the serializer's naming policy; only ConditionalFormatting is mapped
 * explicitly.
 */
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemReferenceLineMarkSettingsResponse
{
    public bool Enabled { get; init; }
    public string Title { get; init; }
    public bool TitleEnabled { get; init; }
    public string ConditionalTitle { get; init; }
    public string Position { get; init; }
    public string Font { get; init; }
    public int FontSize { get; init; }
    public string FontColor { get; init; }
    public string BackgroundColor { get; init; }
    public bool BackgroundEnabled { get; init; }
    public string Format { get; init; }
    public string Suffix { get; init; }
    public int DecimalPlaces { get; init; }

    /// <summary>
    /// The list is read and written by a custom converter under the JSON name conditionalFormating,
    /// spelled with one t, so renaming it changes the wire format.
    /// </summary>
    [JsonConverter(typeof(ExternalDashboardItemReferenceLineConditionalFormatResponseConverter))]
    [JsonPropertyName("conditionalFormating")]
    public List<ExternalDashboardItemConditionalFormatViewModelResponse> ConditionalFormatting { get; init; }
}
