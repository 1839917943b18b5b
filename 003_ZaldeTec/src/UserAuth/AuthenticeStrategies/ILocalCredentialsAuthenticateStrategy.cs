/*
 * Adds init-only login and password to the authentication strategy contract.
 */
namespace ZaldeTec.UserAuth.AuthenticeStrategies;

public interface ILocalCredentialsAuthenticateStrategy : IAuthenticateStrategy
{
    public string Login { init; }
    public string Password { init; }
}
