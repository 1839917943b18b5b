/*
 * Records the user ID and login of a failed password check. The detailed constructors build the
 * message from the login, so "admin" gives "Password for user with login admin invalid". The
 * parameterless form leaves both properties null.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserAuth;

public sealed class InvalidPasswordException : BusinessException
{
    public string? UserId { get; }

    public string Login { get; }

    public InvalidPasswordException() : base() { }

    public InvalidPasswordException(string userId, string login) : base($"Password for user with login {login} invalid")
    {
        UserId = userId;
        Login = login;
    }

    public InvalidPasswordException(string userId, string login, Exception inner) : base($"Password for user with login {login} invalid", inner)
    {
        UserId = userId;
        Login = login;
    }
}
