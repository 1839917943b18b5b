/*
 * Stateless business exception for a missing user connector. Its empty, message and
 * message-with-inner constructors pass to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserConnector;

public sealed class UserConnectorNotFoundException : BusinessException
{
    public UserConnectorNotFoundException() : base() { }

    public UserConnectorNotFoundException(string message) : base(message) { }

    public UserConnectorNotFoundException(string message, Exception inner) : base(message, inner) { }
}
