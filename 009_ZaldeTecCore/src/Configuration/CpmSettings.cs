using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Représente la section de configuration liée aux paramètres CPM dans le fichier appsettings.json.
/// Utilisée principalement pour le DI Options.
/// </summary>
public sealed class CpmSettings : ISettings
{
    /// <summary>
    /// Nom de la section
    /// </summary>
    [JsonIgnore]
    public string Section => "Cpm";

    /// <summary>
    /// Url de base de l'application cpm-front-end
    /// </summary>
    public string? FrontendUrl { get; init; }
}
