/*
 * Values run from 1 to 6, so the default zero matches no error kind.
 */
namespace ZaldeTec.UserAuth.Verifications.Enums;

public enum VerificationExceptionType
{
    HeadersNotContainNegotiateTag=1,
    HeadersNotContainBearerTag,
    KerberosTicketNotValid,
    FailKerberosGettingDataUser,
    NotActiveJwtToken,
    NotHasAccessibleSharedResourceForThisTicket
}
