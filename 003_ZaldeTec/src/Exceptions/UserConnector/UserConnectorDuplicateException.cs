/*
 * Stateless business exception for a duplicate user connector. Its three constructors forward
 * their arguments unchanged to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserConnector;

public sealed class UserConnectorDuplicateException : BusinessException
{
    public UserConnectorDuplicateException() : base() { }

    public UserConnectorDuplicateException(string message) : base(message) { }

    public UserConnectorDuplicateException(string message, Exception inner) : base(message, inner) { }
}
