/*
 * Authentication schemes numbered from 1, so the default value 0 is not a named member.
 */
namespace ZaldeTec.UserAuth.Verifications.Enums;

public enum AuthenticationScheme
{
    Negotiate = 1,
    Bearer = 2,
    Basic = 3
}
