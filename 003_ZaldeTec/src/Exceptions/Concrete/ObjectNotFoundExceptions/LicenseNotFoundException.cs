/*
 * Sealed, with no state of its own; the three constructors forward an optional message and inner
 * exception to the abstract not-found base.
 */
namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

/// <summary>
/// Falls under EvvivioObjectNotFoundException, unlike LicenseFileNotFoundException.
/// </summary>
public sealed class LicenseNotFoundException : EvvivioObjectNotFoundException
{
    public LicenseNotFoundException()
    {
    }

    public LicenseNotFoundException(string message) : base(message)
    {
    }

    public LicenseNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
}
