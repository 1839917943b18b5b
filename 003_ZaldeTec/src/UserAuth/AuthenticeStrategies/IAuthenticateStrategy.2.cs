/*
 * Common contract for authentication strategies. Each one reports its AuthenticationType and
 * resolves the authenticated user as a ZaldeTecUserIdentityDto.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UsersDTOs;

namespace ZaldeTec.UserAuth.AuthenticeStrategies
{
    public interface IAuthenticateStrategy
    {
        /// <summary>
        /// Uses an init accessor, so the type can be set only while the object is being created.
        /// </summary>
        AuthenticationType AuthenticationType { get; init; }
        Task<IOperationResult<ZaldeTecUserIdentityDto>> GetAuthenticatedUserAsync(CancellationToken cToken = default);
    }
}
