/*
 * Stateless business exception for a user connector that still has references. Its three
 * constructors add nothing to the base behaviour.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserConnector;

public sealed class UserConnectorReferenceExistsException : BusinessException
{
    public UserConnectorReferenceExistsException() : base() { }

    public UserConnectorReferenceExistsException(string message) : base(message) { }

    public UserConnectorReferenceExistsException(string message, Exception inner) : base(message, inner) { }
}
