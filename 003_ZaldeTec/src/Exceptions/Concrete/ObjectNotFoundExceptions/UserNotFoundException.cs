/*
 * Sealed not-found subtype; its constructors forward an optional message and an optional inner
 * exception.
 */
namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

public sealed class UserNotFoundException : EvvivioObjectNotFoundException
{
    public UserNotFoundException()
    {
    }

    public UserNotFoundException(string message) : base(message)
    {
    }

    public UserNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
