namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

/// <summary>
/// Caught by any EvvivioObjectNotFoundException handler, like the other not-found types here.
/// </summary>
public sealed class DashboardIsNotFoundException : EvvivioObjectNotFoundException
{
    public DashboardIsNotFoundException()
    {
    }

    public DashboardIsNotFoundException(string message) : base(message)
    {
    }

    public DashboardIsNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
