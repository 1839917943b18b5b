/*
 * Unsealed, so it can be subclassed; the constructors only forward an optional message and an
 * optional inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public class KRB5ConfigPathException : BusinessException
{
    public KRB5ConfigPathException()
    {
    }

    public KRB5ConfigPathException(string message) : base(message)
    {
    }

    public KRB5ConfigPathException(string message, Exception inner) : base(message, inner)
    {
    }
}
