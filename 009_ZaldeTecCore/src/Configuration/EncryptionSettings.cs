using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Encryption settings.
/// </summary>
public sealed class EncryptionSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "Encryption";

    /// <summary>
    /// Symmetric key that signs the JWT tokens (HS256: at least 32 bytes). Required.
    /// </summary>
    public string TokenKey { get; init; }
}
