/*
 * Stateless business exception for a duplicated user connector key, with the same three
 * pass-through constructors as its siblings.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserConnector;

public sealed class UserConnectorKeyDuplicateException : BusinessException
{
    public UserConnectorKeyDuplicateException() : base() { }

    public UserConnectorKeyDuplicateException(string message) : base(message) { }

    public UserConnectorKeyDuplicateException(string message, Exception inner) : base(message, inner) { }
}
