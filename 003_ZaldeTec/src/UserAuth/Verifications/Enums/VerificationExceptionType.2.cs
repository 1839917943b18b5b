/*
 * Reasons a header verification can fail, numbered from 1, so the value 0 is left unnamed.
 */
namespace ZaldeTec.UserAuth.Verifications.Enums;

public enum VerificationExceptionType
{
    HeadersNotContainNegotiateTag = 1,
    HeadersNotContainBearerTag = 2,
    KerberosTicketNotValid = 3,
    FailKerberosGettingDataUser = 4,
    NotActiveJwtToken = 5,
    NotHasAccessibleSharedResourceForThisTicket = 6,
}
