/*
 * Connector kinds numbered from one, so a default zero matches neither member.
 */
namespace ZALDETEC.ExternalUserImport.Enums;

public enum UserConnectorType
{
    Ldap = 1,
    OpenId = 2
}
