/*
 * Stateless business exception for a user connector that could not connect, with empty, message
 * and message-with-inner constructors.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserConnector;

public sealed class UserConnectorConnectionFailedException : BusinessException
{
    public UserConnectorConnectionFailedException() : base() { }

    public UserConnectorConnectionFailedException(string message) : base(message) { }

    public UserConnectorConnectionFailedException(string message, Exception inner) : base(message, inner) { }
}
