/*
 * Business exception for failed GeoServer connections. It adds no state and offers only the empty,
 * message and message-with-inner constructors.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.GeoServer;

public sealed class GeoServerConnectionException : BusinessException
{
    public GeoServerConnectionException() : base() { }

    public GeoServerConnectionException(string message) : base(message) { }

    public GeoServerConnectionException(string message, Exception inner) : base(message, inner) { }
}
