using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// Both keys must be present. Properties has a base type and is built by its own converter instead
/// of the default serializer.
/// </summary>
public sealed record ExternalDashboardChangeTypedDataConfigItemRequest
{
    /// <summary>
    /// The type of the field properties.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalTypePropertiesValue Type { get; init; }

    /// <summary>
    /// The field properties items for the data config item.
    /// </summary>
    [JsonPropertyName("properties")]
    [JsonConverter(
        typeof(ExternalDashboardChangeFieldPropertiesRequestConverter)
    )]
    public required ExternalDashboardChangeFieldPropertiesRequest Properties { get; init; }
}
