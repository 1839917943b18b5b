/*
 * A record naming a conditional format, with an optional path and a required list of formats.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateConditionalFormat {

    [JsonPropertyName("path")]
    public string? Path { get; init; }

    [JsonPropertyName("formatName")]
    public required string FormatName { get; init; }

    /// <summary>
    /// Because it is required, callers and JSON input must both supply this list.
    /// </summary>
    [JsonPropertyName("formats")]
    public required List<ExternalAdminDashboardItemCreateFormat> Formats { get; init; } = new();

}
