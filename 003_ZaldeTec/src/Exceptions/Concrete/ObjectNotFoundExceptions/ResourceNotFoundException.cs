namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

/// <summary>
/// Sealed, and handled by any catch of EvvivioObjectNotFoundException.
/// </summary>
public sealed class ResourceNotFoundException : EvvivioObjectNotFoundException
{
    public ResourceNotFoundException()
    {
    }

    public ResourceNotFoundException(string message) : base(message)
    {
    }

    public ResourceNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
