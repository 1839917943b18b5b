/*
 * Pairs a graph schema type, written by enum name, with per-control exploration entries for a
 * dashboard item.
 */
using System.Text.Json.Serialization;

using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemExplorationConfigResponse
{
    /// <summary>
    /// The string enum converter maps the "type" text to and from an
    /// ExternalGraphDataConfigSchemaType member name.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalGraphDataConfigSchemaType Type { get; init; }

    [JsonPropertyName("data")]
    public List<ExternalDashboardItemExplorationDataResponse> Data { get; init; } = default!;
}
