/*
 * Describes how a geo map line is drawn: its thickness, color and optional start and end symbols.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

public sealed record ExternalDashboardChangeGeoLineRequest
{
    public int Thickness { get; init; }
    /// <summary>
    /// Both symbols are written as enum member names, not numbers.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalEdgeShape? StartSymbol { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalEdgeShape? EndSymbol { get; init; }
    public string? Color { get; init; }
}
