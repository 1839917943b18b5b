using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Settings of the auxiliary tools: Swagger and the Hangfire dashboard.
/// </summary>
public sealed class UtilitiesSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "Utilities";

    public bool UseSwagger { get; init; }

    /// <summary>
    /// Also documents the internal API (v0) in Swagger.
    /// </summary>
    public bool IncludeInternalApi { get; init; }

    /// <summary>
    /// Serves the Hangfire dashboard at /jobs.
    /// </summary>
    public bool UseHangfireUI { get; init; }
}
