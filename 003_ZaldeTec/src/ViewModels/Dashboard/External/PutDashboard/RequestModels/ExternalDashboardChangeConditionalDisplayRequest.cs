namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

using System.Text.Json.Serialization;

/// <summary>
/// Requête entrante pour une propriété du tableau.
/// </summary>
public sealed record ExternalDashboardChangeConditionalDisplayRequest
{
    /// <summary>
    /// Source de la propriété.
    /// </summary>
    [JsonPropertyName("formula")]
    public string? Source { get; init; }
}
