namespace ZALDETEC.ExternalUserImport.Dto;

/// <summary>
///     Provider agnostic representation of a single directory entry and its attributes.
///     Single valued attributes are exposed as a one item list; multi valued attributes retain all values.
/// </summary>
public sealed record LdapEntryDto
{
    /// <summary>
    ///     The distinguished name of the entry.
    /// </summary>
    public required string DistinguishedName { get; init; }

    /// <summary>
    ///     All string (textual) attributes keyed by attribute name (case insensitive from provider).
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> Attributes { get; init; }

    /// <summary>
    ///     Binary attributes (usually only for binary types, e.g. objectSid, objectGUID).
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<byte[]>> BinaryAttributes { get; init; }
}
