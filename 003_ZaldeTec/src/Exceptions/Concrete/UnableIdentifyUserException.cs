/*
 * Unsealed, so it can be subclassed; the constructors forward an optional message and an optional
 * inner exception to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public class UnableIdentifyUserException : BusinessException
{
    public UnableIdentifyUserException()
    {
    }

    public UnableIdentifyUserException(string message) : base(message)
    {
    }

    public UnableIdentifyUserException(string message, Exception inner) : base(message, inner)
    {
    }
}
