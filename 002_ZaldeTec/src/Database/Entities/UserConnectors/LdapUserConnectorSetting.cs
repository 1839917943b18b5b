/*
 * Connection and search settings for an LDAP or Active Directory user connector, linked to its
 * UserConnector by ConnectorId. They cover server, port, bind account, domain, SSL and TLS flags,
 * protocol version, bind type, timeout and queries; SearchBase is required.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldeTec.Database.Entities.UserConnectors;

public sealed class LdapUserConnectorSetting : IUserConnectorSetting
{
    [Key]
    public int Id { get; set; }
    public int ConnectorId { get; set; }
    public UserConnector Connector { get; set; }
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
    public int BindType { get; set; }
    [Required]
    public required string SearchBase { get; set; }
    public string? Query { get; set; }
    public string? UserGroupQuery { get; set; }
    public int Timeout { get; set; }

    /// <summary>
    /// Stored as jsonb with no initializer, so it stays null until assigned or loaded.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public Dictionary<string, string> EntryAttributes { get; set; }
}
