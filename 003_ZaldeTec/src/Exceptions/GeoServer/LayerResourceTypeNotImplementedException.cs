/*
 * Named for an unimplemented layer resource type. It adds no state to its base and offers the
 * empty, message and message-with-inner constructors.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.GeoServer;

public sealed class LayerResourceTypeNotImplementedException : BusinessException
{
    public LayerResourceTypeNotImplementedException() : base() { }

    public LayerResourceTypeNotImplementedException(string message) : base(message) { }

    public LayerResourceTypeNotImplementedException(string message, Exception inner) : base(message, inner) { }
}
