/*
 * Unsealed business exception with no extra fields; its constructors pass nothing, a message, or a
 * message and inner exception on.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcesses;

public class UnableStartJobException : BusinessException
{
    public UnableStartJobException()
        : base()
    {
    }

    public UnableStartJobException(string message)
        : base(message)
    {
    }

    public UnableStartJobException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
