/*
 * Sealed, with no fields; only parameterless and message constructors exist.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class GroupWithNameAlreadyExistsException : BusinessException
{
    public GroupWithNameAlreadyExistsException()
    {
    }

    public GroupWithNameAlreadyExistsException(string message) : base(message)
    {
    }
}
