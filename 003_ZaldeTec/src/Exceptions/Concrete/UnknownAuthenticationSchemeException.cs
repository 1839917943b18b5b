/*
 * Sealed type with no fields of its own; the constructors pass an optional message and an optional
 * inner exception to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class UnknownAuthenticationSchemeException : BusinessException
{
    public UnknownAuthenticationSchemeException()
    {
    }

    public UnknownAuthenticationSchemeException(string message) : base(message)
    {
    }

    public UnknownAuthenticationSchemeException(string message, Exception inner) : base(message, inner)
    {
    }
}
