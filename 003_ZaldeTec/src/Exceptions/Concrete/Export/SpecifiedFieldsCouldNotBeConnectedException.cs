/*
 * Sealed and stateless, with the usual three constructors. SpecifiedFieldsCouldNotBeConnected in
 * the parent namespace is a separate type, so catching one misses the other.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Export;

public sealed class SpecifiedFieldsCouldNotBeConnectedException : BusinessException
{
    public SpecifiedFieldsCouldNotBeConnectedException()
    {
    }

    public SpecifiedFieldsCouldNotBeConnectedException(string message) : base(message)
    {
    }

    public SpecifiedFieldsCouldNotBeConnectedException(string message, Exception inner) : base(message, inner)
    {
    }
}
