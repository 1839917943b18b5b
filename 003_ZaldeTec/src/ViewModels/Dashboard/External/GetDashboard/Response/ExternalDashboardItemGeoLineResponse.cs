/*
 * Holds line styling within geo layer parameters: a thickness, an optional colour and optional
 * start and end symbols.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemGeoLineResponse
{
    public int Thickness { get; init; }
    
    /// <summary>
    /// Both symbols are written as enum member names. Unlike the parameter record's members, they
    /// have no per-property ignore condition.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalEdgeShape? StartSymbol { get; init; }
    
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalEdgeShape? EndSymbol { get; init; }
    
    public string? Color { get; init; }
};
