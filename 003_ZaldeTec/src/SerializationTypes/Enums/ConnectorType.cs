/*
 * Connector kinds numbered from 1: Ldap is 2, OpenId 3.
 */
namespace ZaldeTec.SerializationTypes.Enums;

public enum ConnectorType
{
    LocalGroup = 1,
    Ldap,
    OpenId
}
