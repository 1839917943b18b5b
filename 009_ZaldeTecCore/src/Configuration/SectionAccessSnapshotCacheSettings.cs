using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Représente les paramètres de configuration du cache utilisé
/// pour stocker les snapshot des droits d'accès sections.
/// </summary>
public sealed class SectionAccessSnapshotCacheSettings : ISettings
{
    /// <summary>
    /// Le nom de la section.
    /// </summary>
    [JsonIgnore]
    public string Section => "SectionAccessSnapshotCache";

    /// <summary>
    /// Durée en minutes de temps de vie du cache.
    /// </summary>
    public int AbsoluteExpirationInMinutes { get; init; } = 5;
}
