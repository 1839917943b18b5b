using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.Enums;

namespace ZALDETEC.ExternalUserImport.DTO;

/// <summary>
/// Represents the configuration settings for the LDAP user connector.
/// </summary>
/// <remarks>This class defines the settings required to establish a connection to an LDAP server, including
/// server address, authentication details, query parameters, and attribute mappings. It is designed to be used with LDAP
/// protocols to facilitate directory service operations such as user search, authentication, and group retrieval.
///
/// Note: The settings must conform to the JSON schema defined in 'LdapConnectorConfiguration.json' to ensure
/// compatibility with the LDAP protocol requirements.</remarks>
public sealed record LdapUserConnector(
    int Id,
    UserConnector Connector,
    bool IsActiveDirectory,
    bool UseLazyLoad,
    string Server,
    int Port,
    string User,
    string Password,
    string Domain,
    bool IsSsl,
    bool IsTls,
    int ProtocolVersion,
    LdapAuthType BindType,
    string SearchBase,
    string Query,
    string UserGroupQuery,
    int Timeout,
    Dictionary<string, string>? EntryAttributes) : AbstractUserConnector
{
    /// <summary>
    /// Gets the default key–value mappings used to configure attribute names and their default values in LDAP settings.
    /// </summary>
    /// <remarks>This dictionary defines the fixed configuration keys and values expected in the settings.
    /// These values are not configurable by the client and should remain consistent with the schema defined in
    /// 'ldap_connector_configuration.json'.</remarks>
    private static Dictionary<EntryAttributeKeyType, (string, string)> _jsonSettingKeysWithDefaultValues = new Dictionary<EntryAttributeKeyType, (string, string)>
    {
        { EntryAttributeKeyType.AccountName, ("Account name", "sAMAccountName") },
        { EntryAttributeKeyType.ObjectSID, ("ObjectSID", "objectSid") },
        { EntryAttributeKeyType.GroupMembership, ("Group membership", "memberOf") },
        { EntryAttributeKeyType.Name, ("name", "name") },
        { EntryAttributeKeyType.Mail, ("Email", "mail") },
        { EntryAttributeKeyType.DisplayName, ("Display name", "name") },

        { EntryAttributeKeyType.ObjectClass, ("Object Class", "objectclass") },
        { EntryAttributeKeyType.Person, ("User Object Class", "person") },
        { EntryAttributeKeyType.Group, ("Group Object Class", "group") },
    };

    /// <summary>
    /// Gets or sets the cron job settings of this connector.
    /// </summary>
    public CronSettings? CronSettings { get; set; }

    /// <summary>
    /// Retrieves the value associated with the specified attribute key.
    /// </summary>
    /// <param name="attributeKeyType">The key of the attribute to retrieve. Must correspond to a valid attribute defined within the settings.</param>
    /// <returns>The value of the specified attribute, or the default value if the attribute is not found.</returns>
    public string GetEntryAttribute(EntryAttributeKeyType attributeKeyType)
    {
        // A null EntryAttributes map means nothing is overridden, so every key resolves to its
        // built-in default below.
        var context = EntryAttributes;
        // The lookup key is the display label (Item1), not the enum name or the LDAP attribute:
        // DisplayName is looked up as "Display name". A mapped value is returned as stored,
        // without checks. An enum value missing from the static table makes the indexer throw
        // KeyNotFoundException.
        if (context is not null && context.TryGetValue(_jsonSettingKeysWithDefaultValues[attributeKeyType].Item1, out string? value))
            return value;

        // Falls back to the built-in attribute name. DisplayName and Name both default to "name",
        // so they read the same attribute unless one is mapped.
        return _jsonSettingKeysWithDefaultValues[attributeKeyType].Item2;
    }
}
