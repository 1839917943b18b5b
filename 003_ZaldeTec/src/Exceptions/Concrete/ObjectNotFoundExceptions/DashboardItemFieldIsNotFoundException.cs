/*
 * Sealed subtype of the abstract not-found base, so a catch for that base handles it; no state of
 * its own.
 */
namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

public sealed class DashboardItemFieldIsNotFoundException : EvvivioObjectNotFoundException
{
    public DashboardItemFieldIsNotFoundException()
    {
    }

    public DashboardItemFieldIsNotFoundException(string message) : base(message)
    {
    }

    public DashboardItemFieldIsNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
