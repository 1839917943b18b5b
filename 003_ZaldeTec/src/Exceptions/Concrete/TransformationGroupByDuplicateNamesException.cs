/*
 * Sealed and stateless; the constructors hand no message, a message, or a message with an inner
 * exception to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class TransformationGroupByDuplicateNamesException : BusinessException
{
    public TransformationGroupByDuplicateNamesException()
    {
    }

    public TransformationGroupByDuplicateNamesException(string message) : base(message)
    {
    }

    public TransformationGroupByDuplicateNamesException(string message, Exception inner) : base(message, inner)
    {
    }
}
