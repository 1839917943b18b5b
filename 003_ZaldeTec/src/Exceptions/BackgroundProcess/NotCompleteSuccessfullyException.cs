/*
 * Unsealed business exception without extra data; constructors forward nothing, a message, or a
 * message with an inner exception to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcess;

public class NotCompleteSuccessfullyException : BusinessException
{
    public NotCompleteSuccessfullyException()
        : base()
    {
    }

    public NotCompleteSuccessfullyException(string message)
        : base(message)
    {
    }

    public NotCompleteSuccessfullyException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
