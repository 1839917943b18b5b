/*
 * Sealed, with parameterless and message constructors only; there is no inner-exception overload.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class ThemeWithNameAlreadyExistsException : BusinessException
{
    public ThemeWithNameAlreadyExistsException()
    {
    }

    public ThemeWithNameAlreadyExistsException(string message) : base(message)
    {
    }
}
