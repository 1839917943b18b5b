/*
 * Unlike most exceptions here it is not sealed, so other exception types may derive from it. It
 * adds no state beyond its base.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.GeoServer;

public class NotSupportedWebServiceTypeException : BusinessException
{
    public NotSupportedWebServiceTypeException() : base() { }

    public NotSupportedWebServiceTypeException(string message) : base(message) { }

    public NotSupportedWebServiceTypeException(string message, Exception inner) : base(message, inner) { }
}
