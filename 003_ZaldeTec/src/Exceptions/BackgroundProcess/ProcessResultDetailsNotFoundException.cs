/*
 * Business exception carrying no extra fields or localization key; its three constructors mirror
 * the base constructors and pass their arguments through.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcess;

public class ProcessResultDetailsNotFoundException : BusinessException
{
    public ProcessResultDetailsNotFoundException()
        : base()
    {
    }

    public ProcessResultDetailsNotFoundException(string message)
        : base(message)
    {
    }

    public ProcessResultDetailsNotFoundException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
