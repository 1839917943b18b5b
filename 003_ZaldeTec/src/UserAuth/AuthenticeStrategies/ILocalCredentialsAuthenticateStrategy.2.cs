/*
 * Adds init-only login and password properties for a local credentials strategy.
 */
namespace ZaldeTec.UserAuth.AuthenticeStrategies
{
    public interface ILocalCredentialsAuthenticateStrategy : IAuthenticateStrategy
    {
        string Login { init; }
        string Password { init; }
      
    }
}
