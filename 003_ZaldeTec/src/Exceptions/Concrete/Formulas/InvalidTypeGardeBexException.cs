/*
 * Sealed BusinessException that requires a message and records an integer StartPosition with it;
 * any int value, including a negative one, is stored unchecked.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Formulas;

public sealed class InvalidTypeGardeBexException : BusinessException
{
    public int StartPosition { get; }

    public InvalidTypeGardeBexException(int startPosition, string message) : base(message)
    {
        StartPosition = startPosition;
    }

    public InvalidTypeGardeBexException(int startPosition, string message, Exception inner) : base(message, inner)
    {
        StartPosition = startPosition;
    }
}
