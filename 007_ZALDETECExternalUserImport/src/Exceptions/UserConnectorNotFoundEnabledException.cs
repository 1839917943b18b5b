/*
 * Sealed BusinessException with the usual three constructors (none, message, and message with
 * inner exception), each passing its arguments straight to the base.
 */
namespace ZALDETEC.ExternalUserImport.Exceptions;

public sealed class UserConnectorNotFoundEnabledException : BusinessException
{
    public UserConnectorNotFoundEnabledException()
    {
    }

    public UserConnectorNotFoundEnabledException(string message) : base(message)
    {
    }

    public UserConnectorNotFoundEnabledException(string message, Exception inner) : base(message, inner)
    {
    }
}
