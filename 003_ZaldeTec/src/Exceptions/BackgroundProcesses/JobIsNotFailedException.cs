/*
 * Business exception with no extra data; constructors pass nothing, a message, or a message and
 * inner exception to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcesses;

public class JobIsNotFailedException : BusinessException
{
    public JobIsNotFailedException()
        : base()
    {
    }

    public JobIsNotFailedException(string message)
        : base(message)
    {
    }

    public JobIsNotFailedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
