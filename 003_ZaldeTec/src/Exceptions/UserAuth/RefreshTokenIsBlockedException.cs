/*
 * Offers just a parameterless constructor, so it carries no message, inner exception or extra
 * state.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserAuth;

public sealed class RefreshTokenIsBlockedException : BusinessException
{
    public RefreshTokenIsBlockedException() : base() { }
}
