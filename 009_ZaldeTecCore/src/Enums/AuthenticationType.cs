/*
 * Lists the sign-in methods. LocalCredentials is 0, so it is the default value.
 */
namespace ZaldeTec.Core.Enums;

public enum AuthenticationType
{
    LocalCredentials = 0,

    LdapCredentials,

    Negotiate,

    OpenId
}
