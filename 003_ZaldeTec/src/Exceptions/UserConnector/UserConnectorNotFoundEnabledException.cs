/*
 * Stateless business exception for the case where no enabled user connector is found. Each of its
 * three constructors simply forwards to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserConnector;

public sealed class UserConnectorNotFoundEnabledException : BusinessException
{
    public UserConnectorNotFoundEnabledException() : base() { }

    public UserConnectorNotFoundEnabledException(string message) : base(message) { }

    public UserConnectorNotFoundEnabledException(string message, Exception inner) : base(message, inner) { }
}
