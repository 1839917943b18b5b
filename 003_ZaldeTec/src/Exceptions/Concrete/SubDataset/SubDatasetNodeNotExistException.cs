/*
 * Unsealed BusinessException with the usual message, message-plus-inner and parameterless
 * constructors, and no fields of its own.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.SubDataset;

public class SubDatasetNodeNotExistException : BusinessException
{
    public SubDatasetNodeNotExistException(string message) : base(message)
    {
    }

    public SubDatasetNodeNotExistException(string message, Exception inner) : base(message, inner)
    {
    }

    public SubDatasetNodeNotExistException()
    {
    }
}
