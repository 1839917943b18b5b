/*
 * Unsealed business exception without a localization key; its three constructors forward nothing,
 * a message, or a message with inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcesses;

public class NotExistArtefactInfoException : BusinessException
{
    public NotExistArtefactInfoException()
        : base()
    {
    }

    public NotExistArtefactInfoException(string message)
        : base(message)
    {
    }

    public NotExistArtefactInfoException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
