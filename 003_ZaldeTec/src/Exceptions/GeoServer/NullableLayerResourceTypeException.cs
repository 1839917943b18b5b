/*
 * Stateless business exception named for a missing layer resource type. Its empty, message and
 * message-with-inner constructors pass straight to its base.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.GeoServer;

public sealed class NullableLayerResourceTypeException : BusinessException
{
    public NullableLayerResourceTypeException() : base() { }

    public NullableLayerResourceTypeException(string message) : base(message) { }

    public NullableLayerResourceTypeException(string message, Exception inner) : base(message, inner) { }
}
