/*
 * Sealed localizable business exception carrying no data of its own; its three constructors
 * forward nothing, a message, or a message with inner exception.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public sealed class InvalidOperationForApplicationUsedNewQbException : BusinessException, ILocalizable
{
    /// <summary>
    /// Fixed key returned regardless of the message supplied, so localized text does not depend on
    /// constructor choice.
    /// </summary>
    public string LocalizationKey => "InvalidOperationForApplicationUsedNewQb";

    public InvalidOperationForApplicationUsedNewQbException() : base()
    {
    }

    public InvalidOperationForApplicationUsedNewQbException(string message)
        : base(message)
    {
    }

    public InvalidOperationForApplicationUsedNewQbException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
