namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard;

using System.Text.Json.Serialization;

/// <summary>
/// Réponse du controller.
/// </summary>
public sealed record ExternalDashboardChangeResponse
{
    /// <summary>
    /// Indique que la requête s'est bien déroulée côté serveur.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Success { get; init; }

    /// <summary>
    /// Identifiant du dashboard modifié.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Id { get; init; }

    /// <summary>
    /// Erreurs que le fichier a déclenché dans le serveur.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<string>? Errors { get; init; }
}
