/*
 * Business exception without data of its own; constructors forward nothing, a message, or message
 * and inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcesses;

public class TiedJobException : BusinessException
{
    public TiedJobException()
        : base()
    {
    }

    public TiedJobException(string message)
        : base(message)
    {
    }

    public TiedJobException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
