/*
 * Sealed BusinessException with no state; its constructors forward an optional message and an
 * optional inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public sealed class KerberosException : BusinessException
{
    public KerberosException()
    {
    }

    public KerberosException(string message) : base(message)
    {
    }

    public KerberosException(string message, Exception inner) : base(message, inner)
    {
    }
}
