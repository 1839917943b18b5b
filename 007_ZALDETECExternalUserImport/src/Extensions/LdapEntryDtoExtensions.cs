using ZALDETEC.ExternalUserImport.Dto;

namespace ZALDETEC.ExternalUserImport.Extensions;

/// <summary>
///  Extension methods for <see cref="Dto.LdapEntryDto" /> to simplify attribute access.
/// </summary>
public static class LdapEntryDtoExtensions
{
    /// <summary>
    ///     Returns all string values for the specified LDAP attribute, or an empty collection if the attribute is not
    ///     present.
    /// </summary>
    /// <param name="entry">LDAP entry.</param>
    /// <param name="attributeName">LDAP attribute name.</param>
    /// <returns>Collection of strings or empty array if none.</returns>
    public static IReadOnlyList<string> GetStrings(this LdapEntryDto entry, string attributeName) =>
        entry.Attributes.TryGetValue(attributeName, out IReadOnlyList<string>? values) && values is not null && values.Count > 0 ? values : [];

    /// <summary>
    ///     Returns the first string value for the specified LDAP attribute, or <c>null</c> if the attribute is not present or
    ///     has no values.
    /// </summary>
    /// <param name="entry">LDAP entry.</param>
    /// <param name="attributeName">LDAP attribute name.</param>
    /// <returns>First string or null.</returns>
    public static string? GetString(this LdapEntryDto entry, string attributeName) => entry.GetStrings(attributeName).FirstOrDefault();

    /// <summary>
    ///     Returns all byte[] values for the specified LDAP binary attribute, or an empty collection if the attribute is not
    ///     present.
    /// </summary>
    /// <param name="entry">LDAP entry.</param>
    /// <param name="attributeName">LDAP attribute name.</param>
    /// <returns>Collection of buffers or empty array if none.</returns>
    public static IReadOnlyList<byte[]> GetBytes(this LdapEntryDto entry, string attributeName) =>
        entry.BinaryAttributes.TryGetValue(attributeName, out IReadOnlyList<byte[]>? values) && values is not null && values.Count > 0 ? values : [];

    /// <summary>
    ///     Returns the first byte[] value for the specified LDAP binary attribute, or <c>null</c> if not present or empty.
    /// </summary>
    /// <param name="entry">LDAP entry.</param>
    /// <param name="attributeName">LDAP attribute name.</param>
    /// <returns>First byte[] or null.</returns>
    public static byte[]? GetFirstBytes(this LdapEntryDto entry, string attributeName) => entry.GetBytes(attributeName).FirstOrDefault();
}
