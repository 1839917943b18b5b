namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard;

using System.Text.Json;
using RequestModels;
using System.Text.Json.Serialization;

/// <summary>
/// Requête entrante pour la modification d'un dashboard ad hode.
/// </summary>
public sealed record ExternalDashboardChangeRequest
{
    /// <summary>
    /// Identifiant de l'application dans laquelle se situe le dashboard.
    /// </summary>
    [JsonPropertyName("application_id")]
    public Guid ApplicationId { get; init; }

    /// <summary>
    /// Configuration du tableau, généré par le FlatGraphConfig dans le fichier externe.
    /// </summary>
    [JsonPropertyName("application_flat_graph_configs")]
    public JsonDocument? ApplicationFlatGraphConfig { get; init; }

    /// <summary>
    /// Identifiant du dashboard dans l'application.
    /// </summary>
    [JsonPropertyName("dashboard")]
    public ExternalDashboardChangeElementRequest? Element { get; init; }

    /// <summary>
    /// Items du dashboard.
    /// </summary>
    [JsonPropertyName("items")]
    public ExternalDashboardChangeItemRequest[]? Items { get; init; }

    /// <summary>
    /// Identifiant du thème à utiliser pour afficher le dashboard.
    /// </summary>
    [JsonPropertyName("selectedThemeId")]
    public int? SelectedThemeId { get; init; }
}
