/*
 * Sealed and stateless; the constructors forward a message, a message with an inner exception, or
 * nothing to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.SubDataset;

public sealed class SubDatasetParentNotExistsException : BusinessException
{
    public SubDatasetParentNotExistsException(string message) : base(message)
    {
    }

    public SubDatasetParentNotExistsException(string message, Exception inner) : base(message, inner)
    {
    }

    public SubDatasetParentNotExistsException()
    {
    }
}
