using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UsersDTOs;

namespace ZaldeTec.Services.Interfaces;

public interface IUserAuthService
{
    /// <summary>
    /// A call with two strings binds to this login/password overload. A call with one string binds
    /// to the refresh-token overload below.
    /// </summary>
    Task<IOperationResult<AuthenticatedUserDto>> AuthenticateAsync(string login, string password, CancellationToken cToken = default);

    /// <summary>
    /// Authenticates a user by their refresh token.
    /// </summary>
    /// <param name="refreshToken">The refresh token associated with the user.</param>
    /// <returns>
    /// A task representing the asynchronous operation, containing an operation result 
    /// with an authenticated user DTO if the refresh token is valid; otherwise, an operation result indicating failure.
    /// </returns>
    Task<OperationResult<AuthenticatedUserDto>> AuthenticateAsync(string refreshToken, CancellationToken cToken = default);
}
