/*
 * Stateless business exception for a user connector reference whose connector cannot be found. The
 * three constructors forward directly to the base without adding state.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.UserConnector;

public sealed class UserConnectorReferenceNotFoundConnectorException : BusinessException
{
    public UserConnectorReferenceNotFoundConnectorException() : base() { }

    public UserConnectorReferenceNotFoundConnectorException(string message) : base(message) { }

    public UserConnectorReferenceNotFoundConnectorException(string message, Exception inner) : base(message, inner) { }
}
