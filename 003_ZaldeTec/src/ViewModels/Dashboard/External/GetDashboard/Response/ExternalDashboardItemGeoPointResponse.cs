/*
 * Holds point styling in geo layer parameters: a form type written as its enum name, and an
 * optional colour.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemGeoPointResponse
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalPointFormType Type { get; init; }
    
    public string? Color { get; init; }
};
