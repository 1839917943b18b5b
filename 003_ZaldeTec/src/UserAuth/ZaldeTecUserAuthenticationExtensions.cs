using System;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Exceptions.UserAuth;

namespace ZaldeTec.UserAuth;

/// <summary>
/// Account-state rules that every sign-in strategy applies to the local user before it trusts a
/// password, a directory answer or a Kerberos ticket.
/// </summary>
public static class ZaldeTecUserAuthenticationExtensions
{
    /// <summary>
    /// Success when the account may sign in. An inactive account gives an error carrying
    /// <see cref="UserInactiveException"/>; an account blocked after failed sign-ins
    /// (<see cref="UserFailedAccessHandler"/> sets LockoutEnd) gives <see cref="UserBlockedException"/>
    /// until the block ends.
    /// </summary>
    public static IOperationResult CanAuthenticate(this ZaldeTecUser user)
    {
        if (!user.IsActive)
            return OperationResult.Error(new UserInactiveException(user.UserName!, user.Id));

        if (user.LockoutEnd is { } lockoutEnd && lockoutEnd > DateTimeOffset.UtcNow)
            return OperationResult.Error(new UserBlockedException(lockoutEnd.UtcDateTime, user.Id));

        return OperationResult.Success();
    }
}
