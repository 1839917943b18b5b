/*
 * Authenticates a user by login name and password against ASP.NET Core Identity and returns the
 * result as an operation result rather than throwing. The constructor rejects a null or empty
 * login or password and trims both. The method looks the user up by name, checks that the account
 * may authenticate, and then verifies the password. Each failure maps to its own result: NotFound,
 * Error with an exception, or Abort when cancellation is seen.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Exceptions.UserAuth;


namespace ZaldeTec.UserAuth.AuthenticeStrategies.Implementations;

public sealed class LocalCredentialsAuthenticateStrategy : ILocalCredentialsAuthenticateStrategy
{
    private readonly UserManager<ZaldeTecUser> _userManager;
    public string Login { private get; init; }
    public string Password { private get; init; }

    public AuthenticationType AuthenticationType { get; init; } =
        AuthenticationType.LocalCredentials;


    #region Constructor
    public LocalCredentialsAuthenticateStrategy(string login, string password,
        UserManager<ZaldeTecUser> userManager)
    {
        // Both checks run before trimming, so a whitespace-only value passes here and is stored as
        // an empty string.
        ArgumentException.ThrowIfNullOrEmpty(login);
        ArgumentException.ThrowIfNullOrEmpty(password);
        
        Login = login.Trim();
        // The password is trimmed too, so " secret " is checked as "secret".
        Password = password.Trim();
        
        _userManager = userManager;
    }
    #endregion

    #region Public Methods
    public async Task<IOperationResult<ZaldeTecUserIdentityDto>> GetAuthenticatedUserAsync(
        CancellationToken cToken = default)
    {
        var user = await _userManager.FindByNameAsync(Login);

        // The token is not passed to the lookup, so cancellation is only noticed after each await
        // finishes, and Abort wins even when a user was found.
        if (cToken.IsCancellationRequested)
        {
            return OperationResult.Abort<ZaldeTecUserIdentityDto>();
        }

        if (user == null)
        {
            return OperationResult.NotFound<ZaldeTecUserIdentityDto>();
        }

        // The account state is checked before the password, so a user who may not authenticate
        // gets that error without the password being verified.
        var canAuthResult = user.CanAuthenticate();
        if (canAuthResult.Status != StatusOperation.Success)
        {
            return OperationResult.Error<ZaldeTecUserIdentityDto>(canAuthResult.Exception);
        }


        var result = await _userManager.CheckPasswordAsync(user, Password);

        if (cToken.IsCancellationRequested)
        {
            return OperationResult.Abort<ZaldeTecUserIdentityDto>();
        }

        // A wrong password returns an Error carrying the user id and the trimmed login, not
        // NotFound.
        if (result == false)
        {
            return OperationResult.Error<ZaldeTecUserIdentityDto>(
                new InvalidPasswordException(user.Id, Login)
            );
        }

        var identity = new ZaldeTecUserIdentityDto(user, AuthenticationType);
        
        return OperationResult.Success(identity);
        
    }
    #endregion
}
