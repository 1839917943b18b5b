/*
 * Sealed type with a single parameterless constructor and no fields.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Etl;

public sealed class TransformationDeleteException : BusinessException
{
    public TransformationDeleteException()
    {
    }
}
