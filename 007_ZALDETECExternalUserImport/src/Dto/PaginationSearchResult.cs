using ZALDETEC.ExternalUserImport.Dto;

namespace ZALDETEC.ExternalUserImport.Dto;

/// <summary>
/// Represents the result of an LDAP query, containing a list of entries found in the LDAP directory.
/// </summary>
public sealed record PaginationSearchResult
{
    /// <summary>
    /// Gets the collection of all entries found during the query.
    /// </summary>
    public required IReadOnlyList<LdapEntryDto> Entries { get; init; }

    /// <summary>
    /// Gets the total number of entries found in the search result.
    /// </summary>
    public int Count => Entries.Count;
}
