/*
 * Unsealed business exception without extra data; constructors forward nothing, a message, or a
 * message with inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcesses;

public class UnknownProcessTypeException : BusinessException
{
    public UnknownProcessTypeException()
        : base()
    {
    }

    public UnknownProcessTypeException(string message)
        : base(message)
    {
    }

    public UnknownProcessTypeException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
