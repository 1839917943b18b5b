/*
 * Verifies an authorization header string and reports the outcome as an IOperationResult.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.UserAuth.Verifications.Interfaces;

public interface IAuthenticationHeaderVerificator
{
    Task<IOperationResult> Verify(string authHeader,
        CancellationToken cancellationToken = default);

}
