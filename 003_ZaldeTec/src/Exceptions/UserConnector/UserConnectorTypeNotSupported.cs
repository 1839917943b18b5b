/*
 * Records the unsupported connector type name in Type and builds the message from it in both
 * constructors. Only one of the two constructors also wraps an inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserConnector;

public sealed class UserConnectorTypeNotSupported : BusinessException
{
    public string Type { get; init; }

    public UserConnectorTypeNotSupported(string type) : base($"User connector type '{type} not supported")
    {
        Type = type;
    }

    public UserConnectorTypeNotSupported(string type, Exception inner) : base($"User connector type '{type} not supported", inner)
    {
        Type = type;
    }
}
