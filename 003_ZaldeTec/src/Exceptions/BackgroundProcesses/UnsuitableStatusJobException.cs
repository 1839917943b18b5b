/*
 * Business exception with no added fields; each of its three constructors passes its arguments
 * directly to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcesses;

public class UnsuitableStatusJobException : BusinessException
{
    public UnsuitableStatusJobException()
        : base()
    {
    }

    public UnsuitableStatusJobException(string message)
        : base(message)
    {
    }

    public UnsuitableStatusJobException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
