/*
 * Stateless business exception for an unrecognized GeoServer type. Each constructor forwards its
 * arguments unchanged to the base constructor.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.GeoServer;

public sealed class UnknownGeoServerTypeException : BusinessException
{
    public UnknownGeoServerTypeException () : base() { }

    public UnknownGeoServerTypeException (string message) : base(message) { }

    public UnknownGeoServerTypeException (string message, Exception inner) : base(message, inner) { }
}
