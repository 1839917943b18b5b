/*
 * Records the user name in an init-only property. No message is passed to the base constructor.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.Licenses;

public sealed class UserNotHaveLicenseException : BusinessException
{
    public string UserName { get; init; }

    public UserNotHaveLicenseException(string userName) : base()
    {
        UserName = userName;
    }
}
