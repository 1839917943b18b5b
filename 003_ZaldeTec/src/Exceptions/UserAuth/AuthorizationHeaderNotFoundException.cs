/*
 * Business exception with only empty and message constructors, so it cannot wrap an inner
 * exception.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserAuth;

public sealed class AuthorizationHeaderNotFoundException : BusinessException
{
    public AuthorizationHeaderNotFoundException() : base() { }

    public AuthorizationHeaderNotFoundException(string message) : base(message) { }
}
