/*
 * Sealed localizable business exception without extra data; constructors forward an optional
 * message and inner exception to BusinessException, and the localization key is fixed.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public sealed class DirectDataSetException : BusinessException, ILocalizable
{
    public string LocalizationKey => "DirectDataSetError";

    public DirectDataSetException() : base() { }

    public DirectDataSetException(string message) : base(message) { }

    public DirectDataSetException(string message, Exception inner) : base(message, inner) { }
}
