using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Settings of the LDAP user import.
/// </summary>
public sealed class LdapSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "Ldap";

    /// <summary>
    /// Runs the import jobs one at a time.
    /// </summary>
    public bool IsNotConcurrent { get; init; }

    /// <summary>
    /// Users saved per batch; 0 or less uses the importer's default.
    /// </summary>
    public int ImportBatchSize { get; init; }

    /// <summary>
    /// Page size of LDAP searches.
    /// </summary>
    public int LdapSearchSizeLimit { get; init; } = 1000;

    /// <summary>
    /// True searches group members with a plain "=" filter; false with the
    /// LDAP_MATCHING_RULE_IN_CHAIN rule (nested groups).
    /// </summary>
    public bool LdapMatchingRuleInChain { get; init; }

    /// <summary>
    /// The lazy import only grants delayed access.
    /// </summary>
    public bool LazyImportDelayedAccess { get; init; }

    /// <summary>
    /// The lazy import leaves groups out.
    /// </summary>
    public bool LazyImportExcludeGroups { get; init; }
}
