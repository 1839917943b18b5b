/*
 * Localizable, unsealed business exception with no extra data; its three constructors forward
 * nothing, a message, or a message with inner exception to BusinessException.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public class DifferentDataSourcesException : BusinessException, ILocalizable
{
    public string LocalizationKey => "DifferentDataSourcesError";
    
    public DifferentDataSourcesException() : base() { }

    public DifferentDataSourcesException(string message) : base(message) { }

    public DifferentDataSourcesException(string message, Exception inner) : base(message, inner) { }
}
