/*
 * Sealed and stateless; its constructors forward no message, a message, or a message plus inner
 * exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class UnknownExternalServiceException : BusinessException
{
    public UnknownExternalServiceException()
    {
    }

    public UnknownExternalServiceException(string message) : base(message)
    {
    }

    public UnknownExternalServiceException(string message, Exception inner) : base(message, inner)
    {
    }
}
