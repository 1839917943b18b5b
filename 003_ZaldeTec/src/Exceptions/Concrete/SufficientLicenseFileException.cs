/*
 * Sealed, with only a parameterless constructor and no state.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class SufficientLicenseFileException : BusinessException
{
    public SufficientLicenseFileException()
    {
    }
}
