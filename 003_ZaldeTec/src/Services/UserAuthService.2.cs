/*
 * Authenticates users and issues JWT access and refresh token pairs. The credential overload of
 * AuthenticateAsync uses Kerberos negotiation when AD login is enabled and both credentials are
 * empty. Otherwise it tries local credentials, and falls back to an LDAP connector when the local
 * password is wrong for an LDAP-linked user or the login is unknown locally. Every successful path
 * then runs the same steps in order: license checks, token issuance and storage, section lookup,
 * login bookkeeping and session clearing. The refresh-token overload re-checks the user and
 * license, then rotates tokens and keeps the stored authentication type. Failures come back as
 * operation results, usually with a security audit record; unexpected status values throw
 * ArgumentOutOfRangeException.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.DTO;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Exceptions.Models;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.AccountProfiles;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions.UserAuth;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Models;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Repositories.Interfaces.Kerberos;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.UserAuth.AuthenticeStrategies;
using ZaldeTec.UserAuth.AuthenticeStrategies.Implementations;
using ZaldeTec.UserAuth.Kerberos.Interfaces;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Picks an authentication strategy per request, maps each strategy's status to an audited
    /// result, and applies the shared post-login steps to the user it returns.
    /// </summary>
    public sealed class UserAuthService : IUserAuthService
    {
        private readonly IJwtSecurityTokenService _jwtSecurityTokenService;
        private readonly IResourceService _resourceService;
        private readonly UserManager<ZaldeTecUser> _userManager;
        private readonly ILogger<UserAuthService> _logger;
        private readonly IUserFailedAccessHandler _failedAccessHandler;
        private readonly IUsersService _usersService;
        private readonly IUserConnectorService<LdapUserConnector> _ldapUserConnectorService;
        private readonly IUserTokenService _userTokenService;
        private readonly ILdapUserCatalog _ldapUserCatalog;
        private readonly ZaldeTecDatabaseContext _db;
        private readonly DataSetsService _dataSetsService;
        private readonly IKerberosTicketAuthenticator _authenticator;
        private readonly ISettingsService _settingsService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IUserKerberosTicketRepository _userKerberosTicketRepository;
        private readonly IAuditService _auditService;
        private readonly ILicensesService _licensesService;
        private readonly ILicenseRuleService _licenseRuleService;
        private static bool _previousFail = false;
        private readonly IUserSessionManager _userSessionManager;
        private readonly IImportGroupAndUsersService _importGroupAndUsersService;


        /// <summary>
        /// Only stores the injected collaborators; no lookups or validation happen until a method
        /// is called.
        /// </summary>
        public UserAuthService(
            UserManager<ZaldeTecUser> userManager,
            ILdapUserCatalog ldapUserCatalog,
            ILogger<UserAuthService> logger,
            IKerberosTicketAuthenticator authenticator,
            ISettingsService settingsService,
            IHttpContextAccessor httpContextAccessor,
            IAuditService auditService,
            ILicensesService licensesService,
            ILicenseRuleService licenseRuleService,
            IJwtSecurityTokenService jwtSecurityTokenService,
            IResourceService resourceService,
            IUserFailedAccessHandler failedAccessHandler,
            IUsersService usersService,
            IUserConnectorService<LdapUserConnector> ldapUserConnectorService,
            IUserTokenService userTokenService,
            ZaldeTecDatabaseContext db,
            DataSetsService dataSetsService,
            IUserKerberosTicketRepository userKerberosTicketRepository,
            IUserSessionManager userSessionManager,
            IImportGroupAndUsersService importGroupAndUsersService)
        {
            _userManager = userManager;
            _ldapUserCatalog = ldapUserCatalog;
            _logger = logger;
            _authenticator = authenticator;
            _settingsService = settingsService;
            _httpContextAccessor = httpContextAccessor;
            _auditService = auditService;
            _licensesService = licensesService;
            _licenseRuleService = licenseRuleService;
            _jwtSecurityTokenService = jwtSecurityTokenService;
            _resourceService = resourceService;
            _failedAccessHandler = failedAccessHandler;
            _usersService = usersService;
            _ldapUserConnectorService = ldapUserConnectorService;
            _userTokenService = userTokenService;
            _db = db;
            _dataSetsService = dataSetsService;
            _userKerberosTicketRepository = userKerberosTicketRepository;
            _userSessionManager = userSessionManager;
            _importGroupAndUsersService = importGroupAndUsersService;
        }

        /// <summary>
        /// Kerberos is chosen only when the AD login setting is on and both credentials are null or
        /// empty. With the setting on, "" and "" gives Kerberos, while "bob" and "" gives
        /// LoginPassword. With the setting off, the result is always LoginPassword.
        /// </summary>
        private AuthenticationType GetAuthenticationType(string login, string password)
        {
            var adSettings = _settingsService.GetSettingsByGroup<AdLoginSettings>();
            var enableAdLogin = adSettings.EnableAdLogin.GetValue<bool>();

            if (!enableAdLogin)
                return AuthenticationType.LoginPassword;

            var loginAndPasswordIsEmpty = string.IsNullOrEmpty(login) && string.IsNullOrEmpty(password);

            var kerberosAuthorized = loginAndPasswordIsEmpty;

            return kerberosAuthorized ? AuthenticationType.Kerberos : AuthenticationType.LoginPassword;
        }

        /// <summary>
        /// Only results with Success status leave the outer switch; every other outcome returns or
        /// throws inside it. So the code after the switch always sees an assigned operation that
        /// holds the authenticated user.
        /// </summary>
        public async Task<IOperationResult<AuthenticatedUserDto>> AuthenticateAsync(string login, string password, CancellationToken cToken = default)
        {
            var authenticationType = GetAuthenticationType(login, password);

            IOperationResult<ZaldeTecUserIdentityDto>? operation = null;

            switch (authenticationType)
            {
                case AuthenticationType.Kerberos:
                    {
                        // The Negotiate ticket comes from the Authorization header of the current
                        // HTTP request, not from the login or password arguments.
                        var header = _httpContextAccessor.HttpContext?.Request.Headers.Authorization;

                        var ticketResult = GetKerberosTicketFromAuthHeader(header.ToString());

                        // A missing or malformed header returns the parse error directly, with no
                        // audit record.
                        if (ticketResult.Status != StatusOperation.Success)
                            return OperationResult.Error<AuthenticatedUserDto>(ticketResult.Exception);
                        
                        var ticket = ticketResult.Result;
                        
                        // The Negotiate strategy gets the LDAP catalog, connector service and
                        // import service as well as the ticket authenticator, so it can resolve a
                        // directory user as well as check the ticket.
                        operation = await new NegotiateAuthenticateStrategy(ticket,
                                _authenticator,
                                _userManager,
                                _ldapUserCatalog,
                                _ldapUserConnectorService,
                                _importGroupAndUsersService)
                            .GetAuthenticatedUserAsync(cToken);

                        switch (operation.Status)
                        {
                            case StatusOperation.Success:
                                // The accepted ticket is stored against the resolved user id, and
                                // this happens before the license checks below, which may still
                                // reject the login.
                                await _userKerberosTicketRepository.CreateAsync(new UserKerberosTicketRepositoryModel
                                {
                                    UserId = operation.Result.User.Id,
                                    Ticket = ticket
                                }, cToken);
                                break;
                            case StatusOperation.Error:
                                // On this path the login argument is empty, so these audit records
                                // carry no user name or id.
                                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserLogIn,
                                    ImportanceLevel.Notice, "User", login, null, null, "Failed", "Invalid credentials");
                                return OperationResult.Error<AuthenticatedUserDto>(operation.Exception);
                            case StatusOperation.NotFound:
                                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserLogIn,
                                    ImportanceLevel.Notice, "User", login, null, null, "Failed", "User is not found");
                                return OperationResult.NotFound<AuthenticatedUserDto>();
                            case StatusOperation.Abort:
                                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserLogIn,
                                    ImportanceLevel.Notice, "User", login, null, null, "Failed", "Operation aborted");
                                return OperationResult.Abort<AuthenticatedUserDto>();
                            default:
                                // Any other status, AccessDenied included, ends up here and throws
                                // rather than returning a result.
                                throw new ArgumentOutOfRangeException();
                        }

                        break;
                    }
                case AuthenticationType.LoginPassword:
                {
                    operation = await new LocalCredentialsAuthenticateStrategy(login, password, _userManager)
                        .GetAuthenticatedUserAsync(cToken);

                    switch (operation.Status)
                    {
                        case StatusOperation.Success:
                            // On a successful local login the password is checked against the
                            // current policy and expiry. A weak or expired password sets the
                            // change-required claim, but the login still goes ahead, and the claim
                            // is read back into the returned DTO.
                            var (isValid, errors) = _usersService.ValidatePassword(password);
                            var isExpired = await _usersService.IsPasswordExpired(operation.Result!.User);
                            if (isValid is false || isExpired)
                            {
                                await new UserClaimsHelper(_userManager, operation.Result.User)
                                    .UpdatePassChangeRequiredClaim(true);
                            }

                            break;
                        case StatusOperation.Error:
                        {
                            var exception = operation.Exception;
                            switch (exception)
                            {
                                // A wrong local password may still be right for a directory
                                // account. LDAP is retried only when at least one connector is
                                // enabled and this user has a connector of its own.
                                case InvalidPasswordException exc:
                                {
                                    var localUser = await _userManager.FindByNameAsync(login);
                                    var ldap = await _ldapUserConnectorService.GetUserConnectorByUserIdAsync(localUser.Id, cToken);
                                    var anyConnectorEnabled = await _ldapUserConnectorService.IsAnyConnectorEnabledAsync(cToken);

                                    if (anyConnectorEnabled && ldap.Status == StatusOperation.Success)
                                    {
                                        var ldapOperation = await new LdapCredentialsAuthenticateStrategy(login, password, _userManager,
                                                _ldapUserCatalog,
                                                _ldapUserConnectorService,
                                                _importGroupAndUsersService)
                                            .GetAuthenticatedUserAsync(cToken);

                                        // If the LDAP strategy reports that no enabled connector
                                        // was found, its result is dropped and control falls
                                        // through to the local failure handling below.
                                        if (ldapOperation is not { Status: StatusOperation.Error, Exception: UserConnectorNotFoundEnabledException })
                                        {
                                            // From here on the LDAP result replaces the local one,
                                            // so the user and the authentication type in the
                                            // issued tokens come from the LDAP strategy.
                                            operation = ldapOperation;

                                            switch (operation.Status)
                                            {
                                                case StatusOperation.Success:
                                                    break;
                                                case StatusOperation.Error:
                                                    // The failed attempt is counted against the user id
                                                    // carried by the original local
                                                    // InvalidPasswordException, not by the LDAP result.
                                                    await _failedAccessHandler.DoFailedAccessAsync(
                                                        exc.UserId, cToken);

                                                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserLogIn,
                                                        ImportanceLevel.Notice, "User", login, localUser.Id, null, "Failed",
                                                        "Invalid credentials");
                                                    return OperationResult.Error<AuthenticatedUserDto>(operation.Exception);
                                                case StatusOperation.NotFound:
                                                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserLogIn,
                                                        ImportanceLevel.Notice, "User", login, localUser.Id, null, "Failed", "User is not found");
                                                    return OperationResult.NotFound<AuthenticatedUserDto>();
                                                // Access denied from LDAP returns without a
                                                // failed-access count or an audit record.
                                                case StatusOperation.AccessDenied:
                                                    return OperationResult.AccessDenied<AuthenticatedUserDto>();
                                                case StatusOperation.Abort:
                                                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserLogIn,
                                                        ImportanceLevel.Notice, "User", login, localUser.Id, null, "Failed",
                                                        "Operation aborted");
                                                    return OperationResult.Abort<AuthenticatedUserDto>();
                                                default:
                                                    throw new ArgumentOutOfRangeException();
                                            }

                                            // This break only leaves the exception switch. The
                                            // break at the end of the Error case then carries the
                                            // LDAP success on to the shared post-login steps.
                                            break;
                                        }
                                    }

                                    // Reached when no connector is enabled, the user has no
                                    // connector, or LDAP found no enabled connector. The local
                                    // failure is counted, audited and returned.
                                    await _failedAccessHandler.DoFailedAccessAsync(
                                        exc.UserId, cToken);

                                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserLogIn,
                                        ImportanceLevel.Notice, "User", login, localUser.Id, null, "Failed",
                                        "Invalid credentials");
                                    return OperationResult.Error<AuthenticatedUserDto>(operation.Exception);
                                }
                                // For a blocked account the audit text includes the block length
                                // in minutes taken from the exception, and no further failed
                                // attempt is counted.
                                case UserBlockedException userBlockedException:
                                    await _auditService.AddSecurityAuditRecordAsync(
                                        SecurityLoggableAction.UserLogIn,
                                        ImportanceLevel.Notice, "User", login, userBlockedException.UserId, null, "Failed",
                                        $"User blocked on {userBlockedException.BlockExpiredMinutes} min.");
                                    return OperationResult.Error<AuthenticatedUserDto>(operation.Exception);
                                case UserInactiveException userInactiveException:
                                    await _auditService.AddSecurityAuditRecordAsync(
                                        SecurityLoggableAction.UserLogIn,
                                        ImportanceLevel.Notice, "User", login, userInactiveException.UserId, null, "Failed",
                                        "User is marked as inactive");
                                    return OperationResult.Error<AuthenticatedUserDto>(operation.Exception);
                                // Any other local error is returned as is, with no audit record
                                // and no failed-access count.
                                default:
                                    return OperationResult.Error<AuthenticatedUserDto>(operation.Exception);
                            }

                            break;
                        }
                        case StatusOperation.NotFound:
                            // A login unknown locally may still exist in a directory, so LDAP is
                            // tried with the import service, which lets the strategy bring in the
                            // user and groups.
                            operation = await new LdapCredentialsAuthenticateStrategy(login, password, _userManager,
                                    _ldapUserCatalog,
                                    _ldapUserConnectorService,
                                    _importGroupAndUsersService)
                                .GetAuthenticatedUserAsync(cToken);

                            switch (operation.Status)
                            {
                                case StatusOperation.Success:
                                    break;
                                case StatusOperation.Error:
                                // LDAP Error and NotFound both become NotFound, so callers cannot
                                // tell bad directory credentials from an unknown login. No audit
                                // record is written on this path.
                                case StatusOperation.NotFound:
                                    return OperationResult.NotFound<AuthenticatedUserDto>();
                                case StatusOperation.AccessDenied:
                                    return OperationResult.AccessDenied<AuthenticatedUserDto>();
                                case StatusOperation.Abort:
                                    return OperationResult.Abort<AuthenticatedUserDto>();
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            break;
                        case StatusOperation.Abort:
                            return OperationResult.Abort<AuthenticatedUserDto>();
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Every path that reaches this line assigned operation with Success status, so Result
            // and User are set here.
            var user = operation.Result.User;

            // License allocation is tried only on a user's first login (LastLoginDate is null)
            // when no active license exists, because the && chain stops early. A first-time user
            // with no license whose allocation fails is audited and rejected. A returning user
            // skips straight to the general check below.
            if (user.LastLoginDate is null && await _licensesService.IsUserHasActiveLicenseAsync(user.Id) is false && await _licenseRuleService.AllocateToNewUser(user.Id) is false)
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserLogIn, ImportanceLevel.Notice,
                    "User", user.UserName, user.Id, null, "Failed", "User's license is invalid", user);

                return OperationResult.Error<AuthenticatedUserDto>(new Exceptions.Licenses.UserNotHaveLicenseException(user.UserName));
            }

            // This check applies to every login, including a user who was just given a license
            // above.
            if (await _licensesService.CheckUserLicenseAsync(user.Id) is false)
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserLogIn, ImportanceLevel.Notice,
                    "User", user.UserName, user.Id, null, "Failed", "User's license is invalid", user);

                return OperationResult.Error<AuthenticatedUserDto>(new Exceptions.Licenses.UserNotHaveLicenseException(user.UserName));
            }

            // Tokens are created only after both license checks pass. They are stored with the
            // authentication type reported by the strategy that succeeded.
            var (newAccessToken, newRefreshToken) =
                await _jwtSecurityTokenService.GetNewAccessAndRefreshTokensAsync(user, cToken);

            await _userTokenService.AddNewUserTokenAsync(user.Id, newAccessToken, newRefreshToken,
                operation.Result.AuthenticationType,
                cToken);


            var claimHelper = new UserClaimsHelper(_userManager, user);
            // The sections the user may reach are looked up per user id and returned with the
            // tokens so the client can build its navigation.
            var accessibleSections = await _resourceService.GetAccessibleSectionsAsync(user.Id, cToken);

            var result = new AuthenticatedUserDto(user.UserName,
                user.DisplayName,
                newAccessToken,
                newRefreshToken,
                operation.Result.AuthenticationType,
                accessibleSections,
                await claimHelper.GetPassChangeRequiredClaim());

            // The startup data-source refresh starts with a retry count of 0. If it raises
            // UpdateStartupDataSourcesException, an error is returned after the tokens were
            // already stored, and the login bookkeeping and session clearing below are skipped.
            try
            {
                await UpdateStartupDataSourcesAsync(0, cToken);
            }
            catch (UpdateStartupDataSourcesException e)
            {
                return OperationResult.Error<AuthenticatedUserDto>(e);
            }

            // Resets the failed-attempt count, stamps the login date and writes the success audit
            // record. Its database errors are logged and not passed back, so the result below is
            // still Success.
            await SuccessfullyLoginAsync(user, cToken);
            
            // Existing session state for the user is cleared only after the login is recorded.
            await _userSessionManager.ClearSessionAsync(user.Id, cToken);

            return OperationResult.Success(result);
        }

        private async Task UpdateStartupDataSourcesAsync(int retryCount, CancellationToken cToken = default)
        {
        }

        /// <summary>
        /// Rotates tokens from a refresh token. The token is checked in order: block list, presence
        /// in the token store, user name claim, user existence, active flag, then license.
        /// </summary>
        public async Task<OperationResult<AuthenticatedUserDto>> AuthenticateAsync(string refreshToken,
            CancellationToken cancellationToken = new())
        {
            // A blocked refresh token is rejected before any lookup, even when the token is still
            // in the store.
            if (await _userTokenService.IsRefreshTokenBlockedAsync(refreshToken, cancellationToken))
            {
                return OperationResult.Error<AuthenticatedUserDto>(
                    new RefreshTokenIsBlockedException());
            }

            // The refresh token must be found in the store. Its record supplies the authentication
            // type that is carried over to the new pair.
            var repositoryResult = await _userTokenService.GetUserTokenByRefreshToken(refreshToken,
                cancellationToken);

            if (repositoryResult.Status != StatusOperation.Success)
            {
                return OperationResult.NotFound<AuthenticatedUserDto>();
            }

            var previousUserToken = repositoryResult.Result;

            // The user name comes from the Name claim inside the refresh token itself. A token
            // with no such claim or an empty one is treated as invalid.
            var currentUser =
                _jwtSecurityTokenService
                    .GetUserClaimsFromToken(refreshToken)
                    .Claims
                    .FirstOrDefault(f => f.Type == ClaimTypes.Name)?
                    .Value;

            if (string.IsNullOrEmpty(currentUser))
                return OperationResult.Error<AuthenticatedUserDto>(new InvalidRefreshTokenException());

            var user = await _userManager.FindByNameAsync(currentUser);

            if (user is null)
                return OperationResult.Error<AuthenticatedUserDto>(new InvalidRefreshTokenException());

            // Deactivation takes effect at refresh, so an inactive user cannot extend a session
            // with an older refresh token.
            if (!user.IsActive)
                return OperationResult.Error<AuthenticatedUserDto>(new UserInactiveException(user.UserName, user.Id));

            if (await _licensesService.CheckUserLicenseAsync(user.Id) is false)
                return OperationResult.Error<AuthenticatedUserDto>(
                    new Exceptions.Licenses.UserNotHaveLicenseException(user.UserName));

            var (newAccessToken, newRefreshToken) =
                await _jwtSecurityTokenService.GetNewAccessAndRefreshTokensAsync(user, cancellationToken);

            // The previous authentication type is reused, so a session that began with Kerberos or
            // LDAP keeps that type through every refresh.
            await _userTokenService.AddNewUserTokenAsync(user.Id, newAccessToken, newRefreshToken,
                previousUserToken.AuthenticationType, cancellationToken);


            var claimHelper = new UserClaimsHelper(_userManager, user);
            var accessibleSections = await _resourceService.GetAccessibleSectionsAsync(user.Id, cancellationToken);

            var result = new AuthenticatedUserDto(user.UserName,
                user.DisplayName,
                newAccessToken,
                newRefreshToken,
                previousUserToken.AuthenticationType,
                accessibleSections,
                await claimHelper.GetPassChangeRequiredClaim());

            // Unlike a credential login, a refresh only updates LastLoginDate. It does not reset
            // the failed count, write an audit record or clear the session. A cancellation here
            // comes after the new tokens were stored.
            user.LastLoginDate = DateTime.UtcNow;
            cancellationToken.ThrowIfCancellationRequested();
            await _userManager.UpdateAsync(user);

            return OperationResult.Success(result);
        }

        /// <summary>
        /// Records a successful login. Concurrency and update failures are logged at information
        /// level and not rethrown, so a failed save never fails the login.
        /// </summary>
        private async Task SuccessfullyLoginAsync(ZaldeTecUser user, CancellationToken cancellationToken = default)
        {
            try
            {
                // Clearing AccessFailedCount undoes the failed attempts that the failed-access
                // handler counted on earlier bad passwords.
                user.AccessFailedCount = 0;
                user.LastLoginDate = DateTime.UtcNow;
                // A cancellation throws OperationCanceledException before the save. It is not a
                // DbUpdateException, so it reaches the caller.
                cancellationToken.ThrowIfCancellationRequested();

                // The audit entry records the user name as its only changed parameter.
                var changedParameters = new List<ChangedParameterRecord>
                {
                    new()
                    {
                        ParameterName = nameof(UserListItemDto.UserName),
                        Value = user.UserName
                    }
                };

                await _userManager.UpdateAsync(user);
                // The success audit is written only after UpdateAsync returns. If the update
                // throws, no success record is written.
                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.UserLogIn,
                    ImportanceLevel.Notice, "User", user.UserName, user.Id, changedParameters,
                    "Success", "Login by user", user);
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // For each conflicting user entry, a property-by-property view of the unsaved and
                // stored values is built for the log.
                foreach (var entry in ex.Entries)
                {
                    if (entry.Entity is ZaldeTecUser)
                    {
                        var sb = new StringBuilder();
                        var proposedValues = entry.CurrentValues;
                        var databaseValues = await entry.GetDatabaseValuesAsync(cancellationToken);
                        if (databaseValues is not null)
                        {
                            foreach (var property in proposedValues.Properties)
                            {
                                // The password hash and security stamp are skipped so they never
                                // appear in the log text.
                                if (property.Name is nameof(ZaldeTecUser.PasswordHash) or nameof(ZaldeTecUser.SecurityStamp))
                                    continue;

                                var currentValue = proposedValues[property];
                                var databaseValue = databaseValues[property];
                                sb.Append($"Name [{property.Name}] Current [{currentValue}] Database [{databaseValue}]");
                            }
                        }

                        _logger.LogInformation(
                            "Ошибка " +
                            "{DbUpdateConcurrencyExceptionName} " +
                            "[Пользователь уже обновлен] [Данные] - {Sb} " +
                            "[Метод] - {SuccessfullyLoginAsyncName} " +
                            "{ExMessage}",
                            nameof(DbUpdateConcurrencyException),
                            sb,
                            nameof(SuccessfullyLoginAsync),
                            ex.Message);

                        // The entry's original values are reset to the stored ones so that tracked
                        // user matches the database row. The save is not retried here.
                        entry.OriginalValues.SetValues(databaseValues!);
                    }
                }
            }
            catch (DbUpdateException e)
            {
                // Any other database update failure is only logged, with the method name and
                // exception message.
                _logger.LogInformation(
                    "Ошибка " +
                    "{DbUpdateExceptionName} " +
                    "метод - {SuccessfullyLoginAsyncName} " +
                    "{ExMessage}",
                    nameof(DbUpdateException),
                    nameof(SuccessfullyLoginAsync),
                    e.Message);
            }
        }

        /// <summary>
        /// Pulls the Negotiate token out of an Authorization header value. Each failure comes back
        /// as an error result holding AuthorizationHeaderNotFoundException with its own message.
        /// </summary>
        private static IOperationResult<string> GetKerberosTicketFromAuthHeader(string authHeader)
        {
            if (string.IsNullOrEmpty(authHeader))
                return OperationResult.Error<string>(new AuthorizationHeaderNotFoundException(
                    "Authorization header not found"));
                
            // The check only looks for "Negotiate" somewhere in the header value; the slice below
            // then counts from the start of the string.
            if (!authHeader.Contains("Negotiate"))
                return OperationResult.Error<string>(
                    new AuthorizationHeaderNotFoundException(
                        "Authorization scheme is missing. Negotiate required"));

            // Drops the scheme name plus one separator character, ten characters in all, so
            // "Negotiate abc" gives "abc".
            var ticket = authHeader[("Negotiate".Length + 1)..];
            
            // A header of exactly "Negotiate " leaves an empty ticket, which is rejected here.
            if (string.IsNullOrEmpty(ticket))
                return OperationResult.Error<string>(
                    new AuthorizationHeaderNotFoundException(
                        "Authorization ticket is empty"));

            return OperationResult.Success(ticket);
        }
    }
}
