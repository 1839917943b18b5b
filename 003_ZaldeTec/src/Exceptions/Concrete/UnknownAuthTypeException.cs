/*
 * Sealed BusinessException with no state; its three constructors forward an optional message and
 * inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class UnknownAuthTypeException : BusinessException
{
    public UnknownAuthTypeException()
    {
    }

    public UnknownAuthTypeException(string message) : base(message)
    {
    }

    public UnknownAuthTypeException(string message, Exception inner) : base(message, inner)
    {
    }
}
