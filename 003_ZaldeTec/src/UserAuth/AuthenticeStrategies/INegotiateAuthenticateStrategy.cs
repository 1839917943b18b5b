/*
 * Adds an init-only ticket string to the authentication strategy contract.
 */
namespace ZaldeTec.UserAuth.AuthenticeStrategies;

public interface INegotiateAuthenticateStrategy : IAuthenticateStrategy
{
    public string Ticket { init; }
}
