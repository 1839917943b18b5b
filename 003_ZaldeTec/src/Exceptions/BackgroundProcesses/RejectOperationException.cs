/*
 * Business exception with no extra data; each of its three constructors hands its arguments
 * straight to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcesses;

public class RejectOperationException : BusinessException
{
    public RejectOperationException()
        : base()
    {
    }

    public RejectOperationException(string message)
        : base(message)
    {
    }

    public RejectOperationException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
