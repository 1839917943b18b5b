/*
 * Extension methods that read the first value of a named attribute from an LDAP search result,
 * lower-casing the key before the lookup. GetValue and GetValue<T> throw
 * DirectoryAttributeNotFoundException when the key is missing, while TryGetValue returns default
 * for a missing, empty or null value. GetUserSid builds on GetValue and turns a binary SID into
 * its string form through LdapHelper.
 */
using System;
using System.DirectoryServices.Protocols;
using ZALDETEC.ExternalUserImport.Exceptions;
using ZALDETEC.ExternalUserImport.Helpers;

namespace ZALDETEC.ExternalUserImport.Extensions
{
    public static class SearchResultAttributeCollectionExtensions
    {
        public static T GetValue<T>(this SearchResultAttributeCollection attributes, string key)
        {
            if (!attributes.Contains(key.ToLower()))
                throw new DirectoryAttributeNotFoundException(key);

            // The conversion uses the current culture, whereas TryGetValue passes the invariant
            // culture.
            return (T)Convert.ChangeType(attributes[key.ToLower()][0], typeof(T));
        }

        public static object GetValue(this SearchResultAttributeCollection attributes, string key)
        {
            if (!attributes.Contains(key.ToLower()))
                throw new DirectoryAttributeNotFoundException(key);

            return attributes[key.ToLower()][0];
        }

        public static T? TryGetValue<T>(this SearchResultAttributeCollection attributes, string key)
        {
            if (attributes == null)
                throw new ArgumentNullException(nameof(attributes));

            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException(nameof(key));
            
            var normalizedKey = key.ToLowerInvariant();
            
            if (!attributes.Contains(normalizedKey) || attributes[normalizedKey].Count == 0 || attributes[normalizedKey][0] == null)
                return default;

            var rawValue = attributes[normalizedKey][0];
            
            // A value already of type T is returned as is, which skips Convert.ChangeType.
            if (rawValue is T typed)
                return typed;

            return (T)Convert.ChangeType(attributes[normalizedKey][0], typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
        
        /// <summary>
        /// A missing attribute throws from GetValue; a byte[] value becomes an "S-1-…" string, and
        /// any other value is cast directly to string.
        /// </summary>
        public static string GetUserSid(this SearchResultAttributeCollection attributes, string objectSidKeyword)
        {
            var sidEntry = attributes.GetValue(objectSidKeyword); 
    
            // UnboundId byte[] sid to return with type string here ... avoid byte[] as returning value
            return sidEntry is not byte[] rawSid 
                ? (string)sidEntry 
                : LdapHelper.ConvertByteToStringSid(rawSid);
        }
    }
}
