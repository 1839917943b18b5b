using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// External dashboard change data filter request.
/// </summary>
public sealed record ExternalDashboardChangeDataFilterRequest
{
    /// <summary>
    /// Gets data filter type.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTypeDataConfigItemValue Type { get; init; }

    /// <summary>
    /// Gets data filter properties.
    /// </summary>
    [JsonPropertyName("properties")]
    public ExternalDashboardChangeDataFilterPropertiesRequest Properties { get; init; } = null!;
}
