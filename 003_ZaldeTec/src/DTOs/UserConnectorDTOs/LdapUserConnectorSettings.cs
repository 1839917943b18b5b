using ZALDETEC.ExternalUserImport.Enums;

namespace ZaldeTec.DTOs.UserConnectorDTOs;

/// <summary>
/// The settings of an LDAP user connector in their exported form. UserConnectorProfile maps them
/// from the connector DTO: Enabled from the connector, LdapVersion from ProtocolVersion and
/// LdapAuthType from BindType; the other members by their names.
/// </summary>
public sealed class LdapUserConnectorSettings
{
    public bool Enabled { get; set; }

    public bool IsActiveDirectory { get; set; }

    public string Server { get; set; }

    public int Port { get; set; }

    public string Domain { get; set; }

    public bool IsSsl { get; set; }

    public bool IsTls { get; set; }

    public int LdapVersion { get; set; }

    public LdapAuthType LdapAuthType { get; set; }

    public string SearchBase { get; set; }

    public string Query { get; set; }

    public string UserGroupQuery { get; set; }

    public int Timeout { get; set; }
}
