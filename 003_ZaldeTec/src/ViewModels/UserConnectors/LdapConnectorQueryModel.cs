/*
 * Flat record describing one LDAP connector. It holds the link to its parent UserConnector, copies
 * of that connector's name, description, enabled flag and type, and the LDAP server, bind and
 * search settings. LdapConnectorPageRequest uses it as its query model, so filters, sorting and
 * search run against these properties.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZALDETEC.ExternalUserImport.Enums;

namespace ZaldeTec.ViewModels.UserConnectors;

public sealed record LdapConnectorQueryModel {
    /// <summary>
    ///     Gets or sets the identifier.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    ///     Gets or sets the connector identifier.
    /// </summary>
    public int ConnectorId { get; set; }

    /// <summary>
    ///     Gets or sets the connector.
    /// </summary>
    public UserConnector? Connector { get; set; }

    /// <summary>
    /// LdapConnectorPageRequest.GetSearchProperties returns only this property, so SearchText is
    /// matched against the connector name alone.
    /// </summary>
    public string? ConnectorName { get; set; }
    public string? ConnectorDescription { get; set; }
    public bool ConnectorIsEnabled { get; set; }
    public UserConnectorType ConnectorType { get; set; }
    public bool IsActiveDirectory { get; set; }
    public bool UseLazyLoad { get; set; }
    public string? Server { get; set; }
    public int Port { get; set; }
    public string? User { get; set; }
    public string? Password { get; set; }
    public string? Domain { get; set; }
    public bool IsSsl { get; set; }
    public bool IsTls { get; set; }
    public int ProtocolVersion { get; set; }
    public LdapAuthType BindType { get; set; }
    public string? SearchBase { get; set; }
    public string? Query { get; set; }
    public string? UserGroupQuery { get; set; }
    public int Timeout { get; set; }
    /// <summary>
    /// Nullable, so a connector may have no attribute map at all.
    /// </summary>
    public Dictionary<string, string>? EntryAttributes { get; set; }
}
