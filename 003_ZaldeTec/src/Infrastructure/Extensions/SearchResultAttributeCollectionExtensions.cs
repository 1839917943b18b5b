/*
 * Reads search-result attributes by name, lowercasing the key for lookup and throwing
 * DirectoryAttributeNotFoundException when it is absent; GetUserSid uses the untyped reader to
 * return a SID stored as bytes or text as a string.
 */
using System.DirectoryServices.Protocols;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Infrastructure.Extensions;

public static class SearchResultAttributeCollectionExtensions
{
    public static T GetValue<T>(this SearchResultAttributeCollection attributes, string key)
    {
        if (!attributes.Contains(key.ToLower()))
            throw new DirectoryAttributeNotFoundException(key);

        // Only the attribute's first value is converted, so a stored "42" requested as int yields
        // 42.
        return (T)Convert.ChangeType(attributes[key.ToLower()][0], typeof(T));
    }

    public static object GetValue(this SearchResultAttributeCollection attributes, string key)
    {
        if (!attributes.Contains(key.ToLower()))
            throw new DirectoryAttributeNotFoundException(key);

        return attributes[key.ToLower()][0];
    }

    /// <summary>
    /// Returns the whole attribute so callers can read every value, not just the first.
    /// </summary>
    public static DirectoryAttribute GetValues(this SearchResultAttributeCollection attributes, string key)
    {
        if (!attributes.Contains(key.ToLower()))
            throw new DirectoryAttributeNotFoundException(key);

        return attributes[key.ToLower()];
    }

    public static string GetUserSid(this SearchResultAttributeCollection attributes, string objectSidKeyword)
    {
        object value = attributes.GetValue(objectSidKeyword);

        return value switch
        {
            byte[] bytes => ZALDETEC.ExternalUserImport.Helpers.LdapHelper.ConvertByteToStringSid(bytes),
            _ => (string)value
        };
    }
}
