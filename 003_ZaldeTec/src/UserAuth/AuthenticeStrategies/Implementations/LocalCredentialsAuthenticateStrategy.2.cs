/*
 * Authenticates a user by login and password against ASP.NET Core Identity. The constructor trims
 * and stores the credentials. GetAuthenticatedUserAsync finds the user by name, checks that the
 * account may authenticate, verifies the password, and wraps the user with the configured
 * AuthenticationType in a result. Cancellation is checked only after each awaited Identity call,
 * so a cancelled token gives an Abort result rather than an exception.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions.UserAuth;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.UserAuth.AuthenticeStrategies.Implementations;

public sealed class LocalCredentialsAuthenticateStrategy : ILocalCredentialsAuthenticateStrategy
{
    private readonly UserManager<ZaldeTecUser> _userManager;
    
    public string Login { private get; init; }
    
    public string Password { private get; init; }

    /// <summary>
    /// Nothing in this class sets a default, so unless an initializer assigns it, this is the
    /// enum's default value.
    /// </summary>
    public AuthenticationType AuthenticationType { get; init; }

    public LocalCredentialsAuthenticateStrategy(string login, string password, UserManager<ZaldeTecUser> userManager)
    {
        ArgumentException.ThrowIfNullOrEmpty(login);
        ArgumentException.ThrowIfNullOrEmpty(password);
        
        // Trimming happens after the empty check, so whitespace-only input passes the check and is
        // stored as an empty string.
        Login = login.Trim();
        Password = password.Trim();

        _userManager = userManager;
    }

    public async Task<IOperationResult<ZaldeTecUserIdentityDto>> GetAuthenticatedUserAsync(CancellationToken cToken = default)
    {
        var user = await _userManager.FindByNameAsync(Login);
        if (cToken.IsCancellationRequested) return OperationResult.Abort<ZaldeTecUserIdentityDto>();
        if (user is null) return OperationResult.NotFound<ZaldeTecUserIdentityDto>();
        
        // If the account-level check fails, its exception is returned and the password is never
        // checked.
        var canAuthenticate = user.CanAuthenticate();
        if (canAuthenticate.Status != StatusOperation.Success)
            return OperationResult.Error<ZaldeTecUserIdentityDto>(canAuthenticate.Exception);

        var claimData = await _userManager.CheckPasswordAsync(user, Password);
        if(cToken.IsCancellationRequested) return OperationResult.Abort<ZaldeTecUserIdentityDto>();
        
        // A wrong password is reported as an Error carrying the user id and login, not as
        // NotFound.
        if (!claimData)
            return OperationResult.Error<ZaldeTecUserIdentityDto>(
                new InvalidPasswordException(user.Id, Login));

        return OperationResult.Success(new ZaldeTecUserIdentityDto(user, AuthenticationType));
    }
}
