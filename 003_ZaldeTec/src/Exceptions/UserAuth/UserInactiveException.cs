/*
 * Records the login and optional user ID of an inactive user. No message is passed to the base
 * constructor.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserAuth;

public sealed class UserInactiveException : BusinessException
{
    public string? UserId { get; init; }

    public string Login { get; init; }

    public UserInactiveException(string login, string? userId) : base()
    {
        Login = login;
        UserId = userId;
    }
}
