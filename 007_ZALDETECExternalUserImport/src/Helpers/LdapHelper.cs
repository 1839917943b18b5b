using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Text;
using ZALDETEC.ExternalUserImport.Dto;

namespace ZALDETEC.ExternalUserImport.Helpers;

/// <summary>
///     Helper class for handling Windows SID strings.
/// </summary>
public static class LdapHelper
{
    /// <summary>
    /// Translate Active Directory domain to IDAPS Distinguished name structure.
    /// </summary>
    /// <param name="domain">Example: prod.google.com</param>
    /// <returns>Struct for easy access to distinguished name.</returns>
    public static DomainDnStruct GetDomainDnStruct(string domain)
    {
        // The parts come back trimmed, lowercased and without empty labels, so " Prod..Example.COM
        // " yields ["prod", "example", "com"].
        string[] domainParts = GetDomainParts(domain);

        int partsLength = domainParts.Length;
        if (partsLength == 0)
        {
            return new DomainDnStruct(string.Empty, string.Empty, string.Empty);
        }

        // Parts are taken from the right. "a.b.example.com" gives zone "com", dc "example" and
        // subdomain "a.b". A single label fills only the zone.
        string zone = domainParts[partsLength - 1];
        string dc = partsLength >= 2 ? domainParts[partsLength - 2] : string.Empty;
        string subdomain = partsLength > 2 ? string.Join('.',domainParts, 0, partsLength - 2) : string.Empty;

        return new DomainDnStruct(subdomain, dc, zone);
    }

    /// <summary>
    ///     Converts the SID byte[] object to it's string S-1.... representation.
    /// </summary>
    /// <param name="sidBytes">SID byte[] array.</param>
    /// <returns>S-1... representation.</returns>
    public static string ConvertByteToStringSid(ReadOnlySpan<byte> sidBytes)
    {
        // Empty input is rejected before any index is read.
        if (sidBytes == null || sidBytes.IsEmpty)
        {
            throw new ArgumentOutOfRangeException(nameof(sidBytes), "SID (bytes[]) is empty or null");
        }

        byte[] sidArray = sidBytes.ToArray();

        // Revision at byte index 0 must be 1
        if (sidArray[0] != 1)
        {
            throw new ArgumentOutOfRangeException(nameof(sidBytes), "SID (bytes[0]) revision must be 1");
        }

        StringBuilder stringSid = new("S-1-");
        // This count decides how many 4-byte values are read from offset 8, so the buffer must
        // hold at least 8 + 4 × count bytes. A shorter buffer throws IndexOutOfRangeException.
        byte subAuthorityCount = sidArray[1];
        // Decode IdentifierAuthority (6 bytes big-endian)
        Int64 authority = 0;
        int offset = 2;
        int authorityBytesLength = 6;
        // The first byte has the highest weight, so authority bytes 00 00 00 00 00 05 give 5 and
        // the prefix "S-1-5".
        for (int i = 0; i < authorityBytesLength; i++)
        {
            authority |= ((Int64)sidArray[offset + i]) << (8 * (authorityBytesLength - 1 - i));
        }

        stringSid.Append(authority);

        // SubAuthorities (4 bytes each little-endian)
        offset = 8;
        int subAuthoritiesBytesLength = 4;
        for (int i = 0; i < subAuthorityCount; i++)
        {
            // Int64 keeps each unsigned 32-bit value non-negative. Bytes 15 00 00 00 give 21 and
            // bytes FF FF FF FF give 4294967295.
            Int64 sub = 0;
            for (int j = 0; j < subAuthoritiesBytesLength; j++)
            {
                sub |= ((Int64)sidArray[offset + j]) << (8 * j);
            }

            stringSid.Append('-').Append(sub);
            offset += subAuthoritiesBytesLength;
        }

        return stringSid.ToString();
    }

    /// <summary>
    ///     Casts the attribute entry to a SID string.
    /// </summary>
    /// <param name="attributeEntry">Attribute entry to cast.</param>
    /// <returns>SID string.</returns>
    public static string GetSidFromAttributeEntry(Object attributeEntry) =>
        attributeEntry switch
        {
            byte[] bytes => ConvertByteToStringSid(bytes),
            ReadOnlyMemory<byte> memory => ConvertByteToStringSid(memory.Span),
            string str when str.StartsWith("S-", StringComparison.OrdinalIgnoreCase) => str,
            string str => TryConvertBytesToString(str),
            _ => attributeEntry.ToString() ?? string.Empty
        };

    /// <summary>
    /// The string's UTF-8 bytes are treated as a raw SID. Any exception, including a short or
    /// non-revision-1 buffer, returns the input unchanged.
    /// </summary>
    private static string TryConvertBytesToString(string str)
    {
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            return ConvertByteToStringSid(bytes);
        }
        catch
        {
            // Fall back to raw string if conversion fails
            return str;
        }
    }

    /// <summary>
    /// Apply standard escapes to a string value that will be used in an LDAP filter.
    /// </summary>
    /// <param name="rawString"></param>
    /// <returns></returns>
    public static string EscapeLdapString(this string rawString)
    {
        // Null and empty input are returned as is, so null stays null.
        if (string.IsNullOrEmpty(rawString))
        {
            return rawString;
        }

        // The extra 8 characters only size the first buffer, and the builder grows when more
        // escapes are needed.
        StringBuilder builder = new(rawString.Length + 8);

        foreach (char character in rawString)
        {
            // Each mapped character becomes a backslash and two lowercase hex digits, so "a*(b"
            // becomes "a\2a\28b". A backslash is escaped too, so the input must be raw and not
            // already escaped.
            if (ReplacementMap.TryGetValue(character, out string? escapedChar))
            {
                builder.Append(escapedChar);
            }
            else
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    ///     Replacement map for LDAP filter special characters.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, string> ReplacementMap =
        new ReadOnlyDictionary<char, string>(new Dictionary<char, string>
        {
            ['*'] = @"\2a",
            ['('] = @"\28",
            [')'] = @"\29",
            ['\\'] = @"\5c",
            ['/'] = @"\2f" // FYI: Not strictly necessary, but will result in same string and maintain similarity with a manually entered filter
        });


    private static string[] GetDomainParts(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return Array.Empty<string>();
        }

        // Lowercasing here makes every DC label built from these parts lowercase.
        string normalized = domain.Trim().ToLowerInvariant();
        return normalized.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
