using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Configuration.Interfaces;

/// <summary>
/// Représente une section de configuration utilisée par <see cref="Microsoft.Extensions.Options.IOptions{TOptions}"/>
/// afin de lier dynamiquement une classe de configuration aux paramètres du fichier appsettings.json.
/// </summary>
public interface ISettings
{
    /// <summary>
    /// Nom de la section dans le fichier de configuration.
    /// Sera utilisé comme clé pour résoudre les bonnes valeurs via la configuration.
    /// </summary>
    [JsonIgnore]
    string Section { get; }
}
