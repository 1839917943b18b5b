using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Absolute cache lifetimes, in seconds, read from the RulesGetter section. Audit entities have
/// their own setting, and both default to 60.
/// </summary>
public class RulesGetterSettings : ISettings
{
    /// <summary>
    /// Nom de la section.
    /// </summary>
    [JsonIgnore]
    public string Section => "RulesGetter";

    /// <summary>
    /// Durée en secondes de temps de vie du cache.
    /// Concerne uniquement les entitées autres que les <see cref="ZaldeTec.Core.Audit.Audit"/>.
    /// </summary>
    public int AbsoluteExpirationCacheInSeconds { get; init; } = 60;

    /// <summary>
    /// Durée en secondes de temps de vie du cache.
    /// Concerne uniquement les entitées de type <see cref="ZaldeTec.Core.Audit.Audit"/>.
    /// </summary>
    public int AbsoluteExpirationAuditCacheInSeconds { get; init; } = 60;
}
