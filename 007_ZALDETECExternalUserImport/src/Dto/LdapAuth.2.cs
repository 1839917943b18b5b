/*
 * Holds the outcome of an LDAP login: a success flag, connector id, provider key and the user's
 * directory data.
 */
using ZALDETEC.ExternalUserImport.SerializationTypes;

namespace ZALDETEC.ExternalUserImport.Dto;

public sealed class LdapAuth
{
    public bool Authenticated = false;
    public int ConnectorId = 0;
    public string ProviderKey = string.Empty;
    public ActiveDirectoryUserData UserData = new();
}
