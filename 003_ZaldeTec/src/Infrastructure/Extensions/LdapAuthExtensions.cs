/*
 * Fills an LdapAuth result from a search response: the SID attribute of the first entry becomes
 * the provider key, and Authenticated is set true only when that key is non-empty.
 */
using System.DirectoryServices.Protocols;
using ZaldeTec.Infrastructure.Helpers;
using ZALDETEC.ExternalUserImport.Dto;

namespace ZaldeTec.Infrastructure.Extensions;

public static class LdapAuthExtensions
{
    public static void SetProviderKey(this LdapAuth result, SearchResponse response, string objectSidKeyword)
    {
        // With no entries the result is left untouched.
        if (response.Entries.Count > 0)
        {
            SearchResultEntry entry = response.Entries[0];
            var providerKey = string.Empty;
            object value = entry.Attributes.GetValue(objectSidKeyword);
            if (value is byte[] val)
            {
                // An empty byte array keeps the key empty, so Authenticated ends up false.
                if (val is { Length: > 0 })
                {
                    providerKey = ZALDETEC.ExternalUserImport.Helpers.LdapHelper.ConvertByteToStringSid(val);
                }
            }
            else
            {
                providerKey = (string)value;
            }

            result.Authenticated = !string.IsNullOrEmpty(providerKey);
            result.ProviderKey = providerKey;
        }
    }
}
