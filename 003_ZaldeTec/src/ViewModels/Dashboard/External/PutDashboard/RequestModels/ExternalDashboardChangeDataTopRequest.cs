using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// External dashboard change data top request.
/// </summary>
public sealed record ExternalDashboardChangeDataTopRequest
{
    /// <summary>
    /// Gets data config item type.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTypeDataConfigItemValue Type { get; init; }

    /// <summary>
    /// Gets data column properties.
    /// </summary>
    [JsonPropertyName("properties")]
    public ExternalDashboardChangeDataTopPropertiesRequest Properties { get; init; } = null!;
}
