/*
 * Stateless business exception with only a parameterless constructor, so it takes no message or
 * inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserAuth;

public sealed class InvalidRefreshTokenException : BusinessException
{
    public InvalidRefreshTokenException() : base() { }
}
