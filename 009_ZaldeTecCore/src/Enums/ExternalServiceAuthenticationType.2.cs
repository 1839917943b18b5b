/*
 * Authentication schemes numbered from 1; zero, the default value, names neither.
 */
namespace ZaldeTec.Core.Enums
{
    public enum ExternalServiceAuthenticationType
    {
        Basic = 1,

        Kerberos = 2
    }
}
