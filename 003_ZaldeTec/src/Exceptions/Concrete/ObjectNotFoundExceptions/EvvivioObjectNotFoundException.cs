/*
 * Abstract base shared by many of the not-found exceptions, letting one catch clause cover them;
 * it adds no state and cannot be thrown directly.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

public abstract class EvvivioObjectNotFoundException : BusinessException
{
    public EvvivioObjectNotFoundException()
    {
    }

    public EvvivioObjectNotFoundException(string message) : base(message)
    {
    }

    public EvvivioObjectNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
