using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Settings of the in-memory caches.
/// </summary>
public sealed class MemoryCacheSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "MemoryCache";

    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Lifetime of cache entries; 0 makes every entry expire at once.
    /// </summary>
    public int AbsoluteExpirationInMinutes { get; init; } = 30;

    /// <summary>
    /// Lifetime of cached main-database data.
    /// </summary>
    public int InternalDbExpirationInMinutes { get; init; } = 30;
}
