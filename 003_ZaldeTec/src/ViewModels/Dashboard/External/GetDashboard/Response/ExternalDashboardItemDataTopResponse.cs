/*
 * Holds one top-level data entry of an external dashboard item: a type that is written as its enum
 * member name, plus a nested properties object.
 */
using System.Text.Json.Serialization;

using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardItemDataTopResponse
{
    /// <summary>
    /// JsonStringEnumConverter reads and writes the enum by name, for example "Foo" rather than its
    /// numeric value.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTypeDataConfigItemValue Type { get; init; }

    [JsonPropertyName("properties")]
    public ExternalDashboardItemDataTopPropertiesResponse Properties { get; init; } = default!;
}
