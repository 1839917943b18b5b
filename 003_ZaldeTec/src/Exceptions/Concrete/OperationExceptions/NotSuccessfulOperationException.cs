/*
 * Unsealed BusinessException, so it can be subclassed; the constructors forward an optional
 * message and an optional inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.OperationExceptions;

public class NotSuccessfulOperationException : BusinessException
{
    public NotSuccessfulOperationException()
    {
    }

    public NotSuccessfulOperationException(string message) : base(message)
    {
    }

    public NotSuccessfulOperationException(string message, Exception inner) : base(message, inner)
    {
    }
}
