/*
 * Authentication for an external service: Basic is 1 and Kerberos is 2.
 */
namespace ZaldeTec.Core.Enums;

public enum ExternalServiceAuthenticationType
{
    Basic = 1,
    Kerberos
}
