using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// User info for the current scope is cached by default for 3 minutes after each access, and never
/// longer than 15 minutes in total.
/// </summary>
public class CurrentScopeUserInfoSettings : ISettings
{
    /// <summary>
    /// Nom de la section.
    /// </summary>
    [JsonIgnore]
    public string Section => "CurrentScopeUserInfo";

    /// <summary>
    /// Durée en minutes de temps de cache entre les accès (expiration glissant).
    /// </summary>
    public int SlidingExpirationCacheInMinutes { get; init; } = 3;
    /// <summary>
    /// Durée en minutes de temps de vie maxi du cache (expiration absolute).
    /// </summary>
    public int AbsoluteExpirationCacheInMinutes { get; init; } = 15;

    /// <summary>
    /// Valeur permettant d'activer ou désactiver le cache.
    /// </summary>
    public bool Enabled { get; init; } = true;
}
