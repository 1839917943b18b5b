/*
 * Sealed BusinessException with no fields; it has the usual three forwarding constructors.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class TokenAddedException : BusinessException
{
    public TokenAddedException()
    {
    }

    public TokenAddedException(string message) : base(message)
    {
    }

    public TokenAddedException(string message, Exception inner) : base(message, inner)
    {
    }
}
