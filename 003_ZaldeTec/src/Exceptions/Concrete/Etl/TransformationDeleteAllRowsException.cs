/*
 * Sealed, with only a parameterless constructor and no state of its own.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Etl;

public sealed class TransformationDeleteAllRowsException : BusinessException
{
    public TransformationDeleteAllRowsException()
    {
    }
}
