namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

/// <summary>
/// Caught by EvvivioObjectNotFoundException handlers along with the other not-found types.
/// </summary>
public sealed class DriverNotFoundException : EvvivioObjectNotFoundException
{
    public DriverNotFoundException()
    {
    }

    public DriverNotFoundException(string message) : base(message)
    {
    }

    public DriverNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
