/*
 * Unsealed and stateless; it offers the same three message and inner-exception constructors as its
 * siblings.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public class KeyTabPathException : BusinessException
{
    public KeyTabPathException()
    {
    }

    public KeyTabPathException(string message) : base(message)
    {
    }

    public KeyTabPathException(string message, Exception inner) : base(message, inner)
    {
    }
}
