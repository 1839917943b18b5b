/*
 * Unsealed business exception with no extra data; constructors forward nothing, a message, or a
 * message and inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcesses;

public class UpdateOperationException : BusinessException
{
    public UpdateOperationException()
        : base()
    {
    }

    public UpdateOperationException(string message)
        : base(message)
    {
    }

    public UpdateOperationException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
