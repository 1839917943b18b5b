/*
 * Records when a user's block ends. At construction it also stores the minutes component of the
 * remaining time plus one, so 5 min 30 s remaining gives 6.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserAuth;

public sealed class UserBlockedException : BusinessException
{
    public string? UserId { get; init; }

    public DateTime BlockedUntil { get; init; }

    public int BlockExpiredMinutes { get; init; }

    public UserBlockedException(DateTime blockedUntil, string? userId) : base()
    {
        BlockedUntil = blockedUntil;
        BlockExpiredMinutes = blockedUntil.Subtract(DateTime.UtcNow).Minutes + 1;
        UserId = userId;
    }
}
