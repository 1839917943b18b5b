/*
 * Wraps a field's properties with their type tag. Both are required, and the properties are read
 * and written through a dedicated field-properties converter.
 */
using System;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemTypePropertiesResponse
{
    /// <summary>
    /// JsonStringEnumConverter writes the enum member name rather than its numeric value.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalTypePropertiesValue Type { get; init; }

    [JsonPropertyName("properties")]
    [JsonConverter(typeof(ExternalDashboardItemFieldPropertiesResponseConverter))]
    public required ExternalDashboardItemFieldPropertiesResponse Properties { get; init; }
}
