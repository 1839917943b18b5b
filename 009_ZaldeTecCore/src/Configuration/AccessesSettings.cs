/*
 * Exposes one access-check flag, recursive dataset access checking, which is on unless set
 * otherwise.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

public sealed class AccessesSettings : ISettings
{
    /// <summary>
    /// Section always returns "Accesses" and is left out of JSON serialization.
    /// </summary>
    [JsonIgnore]
    public string Section => "Accesses";

    public bool CheckRecursiveDatasetAccess { get; init; } = true;
}
