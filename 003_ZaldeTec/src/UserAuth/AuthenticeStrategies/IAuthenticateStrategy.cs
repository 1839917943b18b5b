/*
 * Declares the common contract of authentication strategies. Each is tagged with its type and
 * returns the authenticated user identity as an operation result.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UsersDTOs;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.UserAuth.AuthenticeStrategies;

/// <summary>
/// Абстракция для разных типов аутентификации
/// </summary>
public interface IAuthenticateStrategy
{
    /// <summary>
    /// Init-only, so the type is fixed once the strategy is constructed.
    /// </summary>
    public AuthenticationType AuthenticationType { get; init; }
    
    public Task<IOperationResult<ZaldeTecUserIdentityDto>> GetAuthenticatedUserAsync(
        CancellationToken cToken = default);
}
