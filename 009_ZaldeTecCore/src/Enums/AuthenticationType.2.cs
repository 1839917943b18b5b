/*
 * Authentication modes; LocalCredentials is pinned to 0, the others follow as 1 to 3.
 */
namespace ZaldeTec.Core.Enums
{
    public enum AuthenticationType
    {
        LocalCredentials = 0,
        LdapCredentials,
        Negotiate,
        OpenId
    }
}
