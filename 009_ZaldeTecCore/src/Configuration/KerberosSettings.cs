using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Kerberos settings of the API.
/// </summary>
public sealed class KerberosSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "Kerberos";

    /// <summary>
    /// Keytab file of the API's service principal.
    /// </summary>
    public string? KeyTabPath { get; init; }

    /// <summary>
    /// krb5.conf file.
    /// </summary>
    public string? KRB5ConfigPath { get; init; }

    /// <summary>
    /// Service principal name of the API.
    /// </summary>
    public string? ApiSPN { get; init; }

    /// <summary>
    /// Lifetime of cached tickets.
    /// </summary>
    public int CacheDurationInMinutes { get; init; } = 10;
}
