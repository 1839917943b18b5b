using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using ZALDETEC.ExternalUserImport.Dto;

namespace ZALDETEC.ExternalUserImport.Helpers;

/// <summary>
/// Static class that includes Ldap SID helpers.
/// </summary>
public static class LdapHelper
{
    #region Methods

    /// <summary>
    /// Get DomainDn structure from domain.
    /// </summary>
    /// <param name="domain"></param>
    /// <returns></returns>
    public static DomainDnStruct GetDomainDnStruct(string domain)
    {
        // Returns an empty array for null, empty or whitespace input, which yields three empty
        // parts below.
        string[] parts = GetDomainParts(domain);

        int length = parts.Length;

        if (length == 0)
            return new DomainDnStruct(string.Empty, string.Empty, string.Empty);

        // Last label is the top-level domain and the one before it the second-level; everything
        // earlier is joined back as the subdomain.
        string tld = parts[length - 1];
        string sld = length >= 2 ? parts[length - 2] : string.Empty;
        // Example: "a.b.corp.com" gives subdomain "a.b", sld "corp", tld "com"; "com" alone gives
        // only tld.
        string subdomain = length > 2 ? string.Join('.', parts, 0, length - 2) : string.Empty;

        return new DomainDnStruct(subdomain, sld, tld);
    }

    /// <summary>
    /// Converts a raw binary SID (as returned by LDAP objectSid) into its canonical
    /// string representation, e.g. "S-1-5-21-…". Avoids relying on DirectoryEntry.
    /// </summary>
    public static string ConvertByteToStringSid(ReadOnlySpan<byte> sidBytes)
    {
        // A span cannot be null, so this comparison is the same as the IsEmpty check.
        if (sidBytes == null || sidBytes.IsEmpty)
            throw new ArgumentOutOfRangeException(nameof(sidBytes), "SID (bytes[]) is empty or null");

        var sid = sidBytes.ToArray();

        // Only revision 1 is accepted, and the "S-1-" prefix below relies on it.
        if (sid[0] != 1)
            throw new ArgumentOutOfRangeException(nameof(sidBytes), "SID (bytes[0]) revision must be 1");

        var sb = new StringBuilder("S-1-");
        // The second byte is the count of sub-authorities that follow the header.
        var authorityId = sid[1];

        // 1. Root authority (6-byte big-endian)
        long authorityValue = 0;
        const int authorityOffset = 2;
        const int authorityLength = 6;
        // Bytes 2 to 7 read most significant first; for bytes 00 00 00 00 00 05 the value is 5.
        for (var i = 0; i < authorityLength; i++)
            authorityValue |= (long)sid[authorityOffset + i] << (8 * (authorityLength - 1 - i));

        sb.Append(authorityValue);

        // 2. Sub-authorities (4-byte little-endian each)
        var pos = 8;
        const int subAuthLength = 4;
        // Each sub-authority is four bytes read least significant first starting at offset 8, so
        // bytes 15 00 00 00 give 21.
        for (var i = 0; i < authorityId; i++)
        {
            long subAuth = 0;
            // Input shorter than 8 plus 4 times the count throws IndexOutOfRangeException.
            for (var j = 0; j < subAuthLength; j++)
                subAuth |= (long)sid[pos + j] << (8 * j);
            sb.Append('-').Append(subAuth);
            pos += subAuthLength;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Handles all UnboundId representations of objectSid:
    ///   byte[]                  — if ReturningAttributesAsByteArrays = true
    ///   ReadOnlyMemory&lt;byte&gt;      — most common in UnboundId (Memory&lt;byte&gt; wrapper)
    ///   string                  — if the server returns an already converted string ("S-1-5-21-…")
    /// </summary>
    public static string GetSidFromAttributeEntry(object attributeEntry)
    {
        switch (attributeEntry)
        {
            // ── Raw byte[] (ReturningAttributesAsByteArrays = true) ───────────────
            case byte[] rawBytes:
                return ConvertByteToStringSid(rawBytes);

            // ── UnboundId ReadOnlyMemory<byte> ────────────────────────────────────
            case ReadOnlyMemory<byte> unboundIdMemory:
                return ConvertByteToStringSid(unboundIdMemory.Span);

            // ── String — some servers return an already formatted SID ─────────────
            case string stringSid when stringSid.StartsWith("S-", StringComparison.OrdinalIgnoreCase):
                // A string that already looks like a SID is returned unchanged, matched without
                // regard to case.
                return stringSid;

            // ── String — sometimes UTF-8 encoded raw bytes ────────────────────────
            case string stringSid:
                try
                {
                    // If the UTF-8 bytes fail to parse as a SID, the original string is returned
                    // instead.
                    return ConvertByteToStringSid(Encoding.UTF8.GetBytes(stringSid));
                }
                catch
                {
                    return stringSid;
                }

            // ── Unknown fallback ──────────────────────────────────────────────────
            default:
                // Null input throws here, since the default branch dereferences it.
                return attributeEntry.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Replaces the characters in ReplacementMap with backslash hex escapes for filter values; null
    /// or empty input is returned as is.
    /// </summary>
    public static string EscapeLdapString(this string rawString)
    {
        if (string.IsNullOrEmpty(rawString))
            return rawString;

        var sb = new StringBuilder(rawString.Length + 8);
        foreach (var c in rawString)
        {
            if (ReplacementMap.TryGetValue(c, out var ldapReplacement))
                sb.Append(ldapReplacement);
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    #endregion

    #region Private members

    /// <summary>
    /// Splits on dots after trimming and lowercasing, dropping empty labels, so "Corp..COM " gives
    /// "corp" and "com".
    /// </summary>
    private static string[] GetDomainParts(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
            return Array.Empty<string>();

        return domain.Trim().ToLowerInvariant().Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static readonly IReadOnlyDictionary<char, string> ReplacementMap = new ReadOnlyDictionary<char, string>(new Dictionary<char, string>
    {
        ['*']  = "\\2a",
        ['(']  = "\\28",
        [')']  = "\\29",
        ['\\'] = "\\5c",
        ['/']  = "\\2f",
        ['\0'] = "\\00",
    });

    #endregion
}
