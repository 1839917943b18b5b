using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Représente la section de configuration liée à OpenId dans le fichier appsettings.json.
/// </summary>
public sealed class OpenIdSettings : ISettings
{
    /// <summary>
    /// Nom de la section
    /// </summary>
    [JsonIgnore]
    public string Section => "OpenId";

    /// <summary>
    /// Defaults to false when the OpenId section omits this key.
    /// </summary>
    public bool ScopeProfileOnly { get; init; }
}
