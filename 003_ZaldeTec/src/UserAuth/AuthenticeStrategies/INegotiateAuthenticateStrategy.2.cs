/*
 * Adds an init-only ticket property for a Negotiate strategy.
 */
namespace ZaldeTec.UserAuth.AuthenticeStrategies;

public interface INegotiateAuthenticateStrategy : IAuthenticateStrategy
{
    string Ticket { init; }
}
