/*
 * Adds init-only login and password properties for an LDAP credentials strategy.
 */
namespace ZaldeTec.UserAuth.AuthenticeStrategies
{
    public interface ILdapCredentialsAuthenticateStrategy : IAuthenticateStrategy
    {
        string Login { init; }
        string Password { init; }
    }
}
