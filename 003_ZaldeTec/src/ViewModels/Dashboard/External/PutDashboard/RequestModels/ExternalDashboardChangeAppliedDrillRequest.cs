namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

using Core.Enums.External;
using System.Text.Json.Serialization;

/// <summary>
/// Requête entrante pour une propriété du tableau.
/// </summary>
public sealed record ExternalDashboardChangeAppliedDrillRequest
{
    /// <summary>
    /// Type de la propriété.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ExternalTypePropertiesValue Type { get; init; }

    /// <summary>
    /// Propriétés du tableau.
    /// </summary>
    [JsonPropertyName("properties")]
    public ExternalDashboardChangeDimensionPropertiesRequest? Properties { get; init; }
}
