/*
 * Values start at 1, so the default zero matches no scheme.
 */
namespace ZaldeTec.UserAuth.Verifications.Enums;

public enum AuthenticationScheme
{
    Negotiate = 1,
    Bearer = 2,
    Basic = 3
}
