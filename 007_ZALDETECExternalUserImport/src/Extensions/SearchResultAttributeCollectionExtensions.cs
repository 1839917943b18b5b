using System.DirectoryServices.Protocols;
using ZALDETEC.ExternalUserImport.Exceptions;
using ZALDETEC.ExternalUserImport.Helpers;

namespace ZALDETEC.ExternalUserImport.Extensions;

/// <summary>
///     LDAP Search Result Attribute Collection extension methods for easier default value retrieval.
/// </summary>
public static class SearchResultAttributeCollectionExtensions
{
    /// <summary>
    /// Get required value. If value, doesn't exist Exception is thrown.
    /// </summary>
    /// <param name="attributes">DirectionAttributeCollection attributes.</param>
    /// <param name="key">Key name.</param>
    /// <typeparam name="T">Required type to be returned.</typeparam>
    /// <returns>Value of the key in T.</returns>
    /// <exception cref="Exception"></exception>
    public static T GetValue<T>(this SearchResultAttributeCollection attributes, String key)
    {
        // The lookup uses the lowercased key, while the exception reports the key as passed in.
        String lowerKey = key.ToLower();
        if (!attributes.Contains(lowerKey))
        {
            throw new DirectoryAttributeNotFoundException(key);
        }
        // Only the first value is read. A present attribute with no values throws from the
        // indexer, not DirectoryAttributeNotFoundException, and ChangeType uses the current
        // culture here.
        return (T)Convert.ChangeType(attributes[lowerKey][0], typeof(T));
    }

    /// <summary>
    /// Get raw attribute value. If value, doesn't exist Exception is thrown.
    /// </summary>
    /// <param name="attributes">Directory attributes.</param>
    /// <param name="key">Key name.</param>
    /// <returns>Object value.</returns>
    /// <exception cref="Exception"></exception>
    public static Object GetValue(this SearchResultAttributeCollection attributes, String key)
    {
        String lowerKey = key.ToLower();

        if (!attributes.Contains(lowerKey))
        {
            throw new DirectoryAttributeNotFoundException(key);
        }

        return attributes[lowerKey][0];
    }

    /// <summary>
    /// Get attribute value. If value, doesn't exist <see langword="default"/> is returned.
    /// </summary>
    /// <param name="attributes">Directory attributes.</param>
    /// <param name="key">Key name.</param>
    /// <typeparam name="T">Required type to be returned.</typeparam>
    /// <returns>Value of the key in <typeparamref name="T" /> type.</returns>
    public static T? TryGetValue<T>(this SearchResultAttributeCollection attributes, string key)
    {
        // A null key and an empty key both throw ArgumentNullException.
        ArgumentNullException.ThrowIfNull(attributes);

        if (string.IsNullOrEmpty(key))
        {
            throw new ArgumentNullException(nameof(key));
        }

        string lowerKey = key.ToLowerInvariant();
        // A missing attribute, an attribute with no values and a null first value all give
        // default(T). For value types a missing attribute therefore looks the same as a real zero.
        if (!attributes.Contains(lowerKey) ||
            attributes[lowerKey].Count == 0 ||
            attributes[lowerKey][0] == null)
        {
            return default;
        }

        object value = attributes[lowerKey][0]!;

        // A value already of type T, such as byte[], is returned without conversion. Other values
        // go through ChangeType with the invariant culture, which throws if they cannot be
        // converted.
        return value is T tValue ? tValue :
            (T)Convert.ChangeType(attributes[lowerKey][0], typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gets the user SID as a string.
    /// </summary>
    /// <param name="attributes">User attributes.</param>
    /// <param name="objectSidKeyword">Keyword for SID key.</param>
    /// <returns>Users SID in string.</returns>
    public static string GetUserSid(this SearchResultAttributeCollection attributes, string objectSidKeyword)
    {
        object sid = attributes.GetValue(objectSidKeyword);
        byte[]? sidBytes = sid as byte[];

        // A value that is not byte[] is cast to string, and any other type throws
        // InvalidCastException.
        return sidBytes is null ? (string)sid : LdapHelper.ConvertByteToStringSid(sidBytes);
    }
}
