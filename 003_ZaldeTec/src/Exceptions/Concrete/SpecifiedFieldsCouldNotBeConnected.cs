/*
 * Sealed and parameterless; it is separate from the Export namespace's similarly named type.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class SpecifiedFieldsCouldNotBeConnected : BusinessException
{
    public SpecifiedFieldsCouldNotBeConnected()
    {
    }
}
