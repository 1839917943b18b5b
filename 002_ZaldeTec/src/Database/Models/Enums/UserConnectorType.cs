/*
 * User connector kinds: Ldap is 1 and OpenId is 2; zero names none.
 */
namespace ZaldeTec.Database.Models.Enums;

public enum UserConnectorType
{
    Ldap = 1,
    OpenId
}
