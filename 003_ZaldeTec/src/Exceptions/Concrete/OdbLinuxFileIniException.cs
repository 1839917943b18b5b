/*
 * Sealed, with only a parameterless constructor and no fields.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class OdbLinuxFileIniException : BusinessException
{
    public OdbLinuxFileIniException()
    {
    }
}
