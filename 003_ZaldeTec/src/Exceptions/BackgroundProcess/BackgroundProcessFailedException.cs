/*
 * Unsealed business exception without extra data or localization key; constructors forward
 * nothing, a message, or a message and inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcess;

public class BackgroundProcessFailedException : BusinessException
{
    public BackgroundProcessFailedException()
        : base()
    {
    }

    public BackgroundProcessFailedException(string message)
        : base(message)
    {
    }

    public BackgroundProcessFailedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
