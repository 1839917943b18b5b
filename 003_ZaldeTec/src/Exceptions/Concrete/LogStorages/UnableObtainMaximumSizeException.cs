/*
 * Sealed, with one constructor that demands a message.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.LogStorages;

public sealed class UnableObtainMaximumSizeException : BusinessException
{
    public UnableObtainMaximumSizeException(string message) : base(message)
    {
    }
}
