/*
 * Business exception with no data of its own; its three constructors pass arguments unchanged to
 * BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcess;

public class JobIsNotExistException : BusinessException
{
    public JobIsNotExistException()
        : base()
    {
    }

    public JobIsNotExistException(string message)
        : base(message)
    {
    }

    public JobIsNotExistException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
