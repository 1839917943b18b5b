using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

/// <summary>
/// The message is mandatory, and unlike LicenseNotFoundException this is not a
/// EvvivioObjectNotFoundException.
/// </summary>
public sealed class LicenseFileNotFoundException : BusinessException
{
    public LicenseFileNotFoundException(string message) : base(message)
    {
    }
}
