/*
 * Stateless business exception for an unrecognized web service type. All three constructors pass
 * their arguments directly to the base.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.GeoServer;

public sealed class UnknownWebServiceTypeException : BusinessException
{
    public UnknownWebServiceTypeException () : base() { }

    public UnknownWebServiceTypeException (string message) : base(message) { }

    public UnknownWebServiceTypeException (string message, Exception inner) : base(message, inner) { }
}
