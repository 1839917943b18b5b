using ZALDETEC.ExternalUserImport.SerializationTypes;

namespace ZALDETEC.ExternalUserImport.Dto;

/// <summary>
///     DTO for Ldap authentication
/// </summary>
public sealed class LdapAuth
{
    /// <summary>
    /// true if authenticated otherwise false
    /// </summary>
    public bool Authenticated;

    /// <summary>
    ///     associated user connector
    /// </summary>
    public int ConnectorId;

    /// <summary>
    ///     ProviderKey
    /// </summary>
    public string ProviderKey = string.Empty;

    /// <summary>
    /// associated active directory user data from the ldap directory
    /// </summary>
    public ActiveDirectoryUserData UserData = new();
}
