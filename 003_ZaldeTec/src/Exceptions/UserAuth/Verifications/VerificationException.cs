/*
 * Carries a VerificationExceptionType in a public readonly field that both constructors set. Only
 * the second constructor also passes a message to the base.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.UserAuth.Verifications.Enums;


namespace  ZaldeTec.Exceptions.UserAuth.Verifications;

public sealed class VerificationException : BusinessException
{
    public readonly VerificationExceptionType Type;

    public VerificationException(VerificationExceptionType type) : base()
    {
        Type = type;
    }

    public VerificationException(VerificationExceptionType type, string message) : base(message)
    {
        Type = type;
    }
}
