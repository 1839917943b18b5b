/*
 * Sealed BusinessException whose single constructor requires a message.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.LogStorages;

public sealed class LogStorageTypeUndefinedException : BusinessException
{
    public LogStorageTypeUndefinedException(string message) : base(message)
    {
    }
}
