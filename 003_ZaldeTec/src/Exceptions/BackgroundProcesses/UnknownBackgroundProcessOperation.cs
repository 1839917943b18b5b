/*
 * Business exception with no localization key or extra data; its three constructors forward their
 * arguments unchanged to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcesses;

public class UnknownBackgroundProcessOperation : BusinessException
{
    public UnknownBackgroundProcessOperation()
        : base()
    {
    }

    public UnknownBackgroundProcessOperation(string message)
        : base(message)
    {
    }

    public UnknownBackgroundProcessOperation(string message, Exception inner)
        : base(message, inner)
    {
    }
}
