/*
 * Authenticates users and returns a JWT access and refresh token pair along with the sections of
 * the application they may open. The credential path picks one of two routes. One uses a Kerberos
 * ticket taken from a Negotiate Authorization header. The other checks a local username and
 * password, and falls back to LDAP when the local user is not found or when an LDAP-linked user's
 * local password is rejected. Once a user is identified, the same steps follow in order: license
 * check, token generation, token storage, section calculation, then recording the login and
 * clearing the user's session. The refresh-token overload skips credential checks, revalidates the
 * stored refresh token and reissues tokens with the authentication type saved alongside the
 * earlier token. Each stage runs inside a named trace scope derived from the optional trace
 * logger.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.DTO;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.Licenses;
using ZaldeTec.Exceptions.UserAuth;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.UserAuth.AuthenticeStrategies;
using ZaldeTec.UserAuth.AuthenticeStrategies.Implementations;
using ZaldeTec.UserAuth.Kerberos.Interfaces;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Services;

/// <summary>
/// Strategy objects and claim helpers are created anew for each call rather than kept in fields.
/// </summary>
public sealed class UserAuthService : IUserAuthService
{
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly ILdapUserCatalog _ldapUserCatalog;
    private readonly ILogger<UserAuthService> _logger;
    /// <summary>
    /// Validates Kerberos tickets; it is handed only to the Negotiate strategy.
    /// </summary>
    private readonly IKerberosTicketAuthenticator _authenticator;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Supplies the current request's Authorization header on the Negotiate path; when there is no
    /// HttpContext the header is treated as missing.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IAuditService _auditService;
    /// <summary>
    /// Consulted on every login. On a first credential login it is also asked whether the user
    /// already holds an active license.
    /// </summary>
    private readonly ILicensesService _licensesService;
    /// <summary>
    /// Asked to allocate a license to a user who has never logged in and has none; the refresh
    /// overload does not use it.
    /// </summary>
    private readonly ILicenseRuleService _licenseRuleService;
    /// <summary>
    /// Issues the access/refresh pair and reads claims back out of a refresh token.
    /// </summary>
    private readonly IJwtSecurityTokenService _jwtSecurityTokenService;
    /// <summary>
    /// Counts a failed local-password attempt against a user id; it is called only on the
    /// invalid-password paths.
    /// </summary>
    private readonly IUserFailedAccessHandler _failedAccessHandler;
    /// <summary>
    /// Provides the password policy and expiry checks for local logins, plus the admin and
    /// active-pro checks behind section calculation.
    /// </summary>
    private readonly IUsersService _usersService;
    /// <summary>
    /// Its connector lookup decides whether a rejected local password is retried against LDAP.
    /// </summary>
    private readonly IUserConnectorService<LdapUserConnector> _ldapUserConnectorService;
    /// <summary>
    /// Persists each issued token pair with its authentication type; the refresh overload reads
    /// that type back from the stored record.
    /// </summary>
    private readonly IUserTokenService _userTokenService;
    /// <summary>
    /// Told the user's last action time on each successful credential login, through
    /// SuccessfullyLoginAsync.
    /// </summary>
    private readonly ITokenLifetimeService _tokenLifetimeService;
    /// <summary>
    /// Unwrapped from IOptions once in the constructor; only FrontendUrl is read, and only when the
    /// Cpm section is open.
    /// </summary>
    private readonly CpmSettings _cpmSettings;
    /// <summary>
    /// Queried directly for shared-directory ownership when working out accessible sections.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly DataSetsService _dataSetsService;
    private static bool _previousFail;
    /// <summary>
    /// Clears the user's session at the end of a successful credential login; the refresh overload
    /// does not call it.
    /// </summary>
    private readonly IUserSessionManager _userSessionManager;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    /// <summary>
    /// Supplies the admin pages a non-admin user may open; any page at all opens the Admin section.
    /// </summary>
    private readonly IAdminAccessRelationshipsService _adminAccessService;
    private readonly IImportGroupAndUsersService _importGroupAndUsersService;
    /// <summary>
    /// The constructor parameter defaults to null, so this field is null when no trace logger is
    /// supplied. Every stage of both authentication methods wraps itself in a scope derived from
    /// it.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog>? _traceEventsLogger;

    /// <summary>
    /// Dependencies arrive through injection. Only the trace logger has a default, and only the CPM
    /// settings are transformed on the way in.
    /// </summary>
    public UserAuthService(UserManager<ZaldeTecUser> userManager,
                           ILdapUserCatalog ldapUserCatalog,
                           ILogger<UserAuthService> logger,
                           IKerberosTicketAuthenticator authenticator,
                           ISettingsService settingsService,
                           IHttpContextAccessor httpContextAccessor,
                           IAuditService auditService,
                           ILicensesService licensesService,
                           ILicenseRuleService licenseRuleService,
                           IJwtSecurityTokenService jwtSecurityTokenService,
                           IUserFailedAccessHandler failedAccessHandler,
                           IUsersService usersService,
                           IUserConnectorService<LdapUserConnector> ldapUserConnectorService,
                           IUserTokenService userTokenService,
                           ITokenLifetimeService tokenLifetimeService,
                           IOptions<CpmSettings> cpmSettings,
                           ZaldeTecDatabaseContext db,
                           DataSetsService dataSetsService,
                           IUserSessionManager userSessionManager,
                           IAccessCheckerFacade accessCheckerFacade,
                           IAdminAccessRelationshipsService adminAccessService,
                           IImportGroupAndUsersService importGroupAndUsersService,
                           ITraceEventsLogger<TraceEventsLog>? traceEventsLogger = null)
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
        _failedAccessHandler = failedAccessHandler;
        _usersService = usersService;
        _ldapUserConnectorService = ldapUserConnectorService;
        _userTokenService = userTokenService;
        _tokenLifetimeService = tokenLifetimeService;
        // The value is read once here, so the FrontendUrl sent to clients is the one present when
        // this service instance was created.
        _cpmSettings = cpmSettings.Value;
        _db = db;
        _dataSetsService = dataSetsService;
        _userSessionManager = userSessionManager;
        _accessCheckerFacade = accessCheckerFacade;
        _adminAccessService = adminAccessService;
        _importGroupAndUsersService = importGroupAndUsersService;
        _traceEventsLogger = traceEventsLogger;
    }

    /// <summary>
    /// Negotiate is chosen only when AD login is enabled and both login and password are null or
    /// empty. For example, login "" with password "x" still goes to LocalCredentials, as does any
    /// call made while AD login is disabled. The AD settings group is read afresh on each call.
    /// </summary>
    private AuthenticationType GetAuthenticationType(string login, string password)
    {
        var settings = _settingsService.GetSettingsByGroup<AdLoginSettings>();

        if (settings.EnableAdLogin.GetValue<bool>() && string.IsNullOrEmpty(login) && string.IsNullOrEmpty(password))
            return AuthenticationType.Negotiate;

        return AuthenticationType.LocalCredentials;
    }

    /// <summary>
    /// Credential login. The switch below either returns a failure or leaves a successful identity
    /// result, and everything after it relies on that success. LDAP serves as a second source for
    /// unknown users and for LDAP-linked users whose local password fails.
    /// </summary>
    public async Task<IOperationResult<AuthenticatedUserDto>> AuthenticateAsync(string login, string password, CancellationToken cToken = default)
    {
        // Declared outside the trace scope so the user can be read after the scope closes; every
        // path that leaves the switch without returning has stored a Success result here.
        IOperationResult<ZaldeTecUserIdentityDto>? authenticateCredentialsResult = null;

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Authenticate credentials"))
        {
            var authenticationType = GetAuthenticationType(login, password);

            switch (authenticationType)
            {
                case AuthenticationType.Negotiate:
                    {
                        // With no HttpContext the null-conditional chain yields null, which the
                        // parser reports as a missing header.
                        var kerberosTicketResult = GetKerberosTicketFromAuthHeader(_httpContextAccessor.HttpContext?.Request.Headers.Authorization.ToString());

                        // Header problems (no header, no Negotiate scheme, empty ticket) end the
                        // login here without an audit record.
                        if (kerberosTicketResult.Status != StatusOperation.Success)
                            return OperationResult.Error<AuthenticatedUserDto>(kerberosTicketResult.Exception!);

                        // On this path the ticket, not the login string, identifies the user.
                        authenticateCredentialsResult = await new NegotiateAuthenticateStrategy(kerberosTicketResult.Result, _authenticator, _userManager, _auditService, _ldapUserCatalog, _ldapUserConnectorService, _importGroupAndUsersService)
                                                             .GetAuthenticatedUserAsync(cToken);

                        switch (authenticateCredentialsResult.Status)
                        {
                            case StatusOperation.Success:
                                break;

                            case StatusOperation.Exception:
                                // Negotiate is chosen only when login is empty, so audit records
                                // on this path carry that empty or null login rather than a name.
                                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login, ImportanceLevel.Info, "User", login, null, null, "Failed", message: "Invalid credentials");
                                return OperationResult.Error<AuthenticatedUserDto>(authenticateCredentialsResult.Exception);

                            case StatusOperation.NotFound:
                                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login, ImportanceLevel.Info, "User", login, null, null, "Failed", message: "User is not found");
                                return OperationResult.NotFound<AuthenticatedUserDto>();

                            case StatusOperation.Aborted:
                                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login, ImportanceLevel.Info, "User", login, null, null, "Failed", message: "Operation aborted");
                                return OperationResult.Abort<AuthenticatedUserDto>();

                            default:
                                // Statuses not handled above, AccessDenied among them, surface as
                                // ArgumentOutOfRangeException instead of a result.
                                throw new ArgumentOutOfRangeException();
                        }

                        break;
                    }

                case AuthenticationType.LocalCredentials:
                    {
                        // Checks the name and password against the local identity store only;
                        // whether LDAP is tried afterwards depends on how this fails.
                        authenticateCredentialsResult = await new LocalCredentialsAuthenticateStrategy(login, password, _userManager)
                                                             .GetAuthenticatedUserAsync(cToken);

                        switch (authenticateCredentialsResult.Status)
                        {
                            // A successful local login still runs the password policy against the
                            // password just entered and checks expiry. If either fails, the
                            // password-change-required claim is set to true, the login continues,
                            // and the flag reaches the client through GetPassChangeRequiredClaim.
                            case StatusOperation.Success:
                                (var validatePasswordResult, List<string> validatePasswordErrors) = _usersService.ValidatePassword(password);

                                var passwordExpired = await _usersService.IsPasswordExpired(authenticateCredentialsResult.Result.User);

                                // The claim is only ever raised here, never cleared, so a flag
                                // that was already set stays set even when the password now
                                // passes.
                                if (!validatePasswordResult || passwordExpired)
                                {
                                    await new UserClaimsHelper(_userManager, authenticateCredentialsResult.Result.User)
                                         .UpdatePassChangeRequiredClaim(true);
                                }

                                break;

                            case StatusOperation.Exception:
                                // Wrong local password. If the user is linked to an LDAP connector
                                // and at least one connector is enabled, the same credentials are
                                // retried against LDAP before the failure is counted.
                                if (authenticateCredentialsResult.Exception is InvalidPasswordException ipe)
                                {
                                    // The account is looked up by login only to get its Id for the
                                    // connector query and the audit records.
                                    var existingUser = await _userManager.FindByNameAsync(login);

                                    var ldapConnectorResult = await _ldapUserConnectorService.GetUserConnectorByUserIdAsync(existingUser.Id, cToken);

                                    var anyLdapConnector = await _ldapUserConnectorService.IsAnyConnectorEnabledAsync(cToken);


                                    // Both conditions must hold. A user with a connector while all
                                    // connectors are disabled, or with no connector while some are
                                    // enabled, goes straight to the local failure handling.
                                    if (anyLdapConnector && ldapConnectorResult.Status == StatusOperation.Success)
                                    {
                                        var ldapResult = await new LdapCredentialsAuthenticateStrategy(login,
                                                                                                       password,
                                                                                                       _userManager,
                                                                                                       _auditService,
                                                                                                       _ldapUserCatalog,
                                                                                                       _ldapUserConnectorService,
                                                                                                       _importGroupAndUsersService)
                                                                    .GetAuthenticatedUserAsync(cToken);

                                        // An LDAP answer of "no enabled connector" is ignored and
                                        // the local failure stands; any other LDAP outcome
                                        // replaces the local result and decides the login.
                                        if (ldapResult is not { Status: StatusOperation.Exception, Exception: UserConnectorNotFoundEnabledException })
                                        {
                                            authenticateCredentialsResult = ldapResult;

                                            switch (authenticateCredentialsResult.Status)
                                            {
                                                case StatusOperation.Success:
                                                    break;

                                                case StatusOperation.Exception:
                                                    // The failed attempt is charged to the local user id
                                                    // carried by the invalid-password exception, just as
                                                    // when LDAP is not tried.
                                                    await _failedAccessHandler.DoFailedAccessAsync(ipe.UserId, cToken);

                                                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login,
                                                                                                    ImportanceLevel.Info,
                                                                                                    "User",
                                                                                                    login,
                                                                                                    existingUser.Id,
                                                                                                    null, "Failed", message: "Invalid credentials");

                                                    return OperationResult.Error<AuthenticatedUserDto>(authenticateCredentialsResult.Exception);

                                                case StatusOperation.NotFound:
                                                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login,
                                                                                                    ImportanceLevel.Info,
                                                                                                    "User",
                                                                                                    login,
                                                                                                    existingUser.Id,
                                                                                                    null, "Failed", message: "User is not found");

                                                    return OperationResult.NotFound<AuthenticatedUserDto>();

                                                case StatusOperation.AccessDenied:
                                                    // Returned without an audit record or a
                                                    // failed-access count.
                                                    return OperationResult.AccessDenied<AuthenticatedUserDto>();

                                                case StatusOperation.Aborted:
                                                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login,
                                                                                                    ImportanceLevel.Info,
                                                                                                    "User",
                                                                                                    login,
                                                                                                    existingUser.Id,
                                                                                                    null, "Failed", message: "Operation aborted");

                                                    return OperationResult.Abort<AuthenticatedUserDto>();

                                                default:
                                                    throw new ArgumentOutOfRangeException();
                                            }

                                            // Reached only after LDAP success. It leaves the
                                            // LocalCredentials status switch with the LDAP
                                            // identity in place.
                                            break;
                                        }
                                    }


                                    // Reached when LDAP did not apply or reported no enabled
                                    // connector. The result still holds the local
                                    // InvalidPasswordException, and that is what the caller
                                    // receives.
                                    await _failedAccessHandler.DoFailedAccessAsync(ipe.UserId, cToken);

                                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login,
                                                                                    ImportanceLevel.Info,
                                                                                    "User",
                                                                                    login,
                                                                                    existingUser.Id,
                                                                                    null, "Failed", message: "Invalid credentials");
                                    return OperationResult.Error<AuthenticatedUserDto>(authenticateCredentialsResult.Exception);
                                }

                                // Blocked account. The audit message includes the block length,
                                // for example a BlockExpiredMinutes of 15 gives "User blocked on
                                // 15 min.", and no failed-access count is added.
                                if (authenticateCredentialsResult.Exception is UserBlockedException ube)
                                {
                                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login,
                                                                                    ImportanceLevel.Info,
                                                                                    "User",
                                                                                    login,
                                                                                    ube.UserId,
                                                                                    null, "Failed", message: $"User blocked on {ube.BlockExpiredMinutes} min.");

                                    return OperationResult.Error<AuthenticatedUserDto>(authenticateCredentialsResult.Exception);
                                }

                                // Inactive account: audited with the user id from the exception
                                // and returned as an error.
                                if (authenticateCredentialsResult.Exception is UserInactiveException uie)
                                {
                                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login,
                                                                                    ImportanceLevel.Info,
                                                                                    "User",
                                                                                    login,
                                                                                    uie.UserId,
                                                                                    null, "Failed", message: "User is marked as inactive");

                                    return OperationResult.Error<AuthenticatedUserDto>(authenticateCredentialsResult.Exception);
                                }

                                // Any other local exception is returned as is, without an audit
                                // record.
                                return OperationResult.Error<AuthenticatedUserDto>(authenticateCredentialsResult.Exception);

                            case StatusOperation.NotFound:
                                // No local account matches this login, so the same credentials are
                                // tried against LDAP instead.
                                authenticateCredentialsResult = await new LdapCredentialsAuthenticateStrategy(login, password, _userManager, _auditService, _ldapUserCatalog, _ldapUserConnectorService, _importGroupAndUsersService)
                                                                     .GetAuthenticatedUserAsync(cToken);

                                switch (authenticateCredentialsResult.Status)
                                {
                                    case StatusOperation.Success:
                                        break;

                                    // LDAP exceptions and not-found results are both turned into a
                                    // NotFound result and audited at Error level with the same
                                    // message.
                                    case StatusOperation.Exception:
                                    case StatusOperation.NotFound:
                                        await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login,
                                                                                        ImportanceLevel.Error,
                                                                                        "User",
                                                                                        login,
                                                                                        null, null, "Failed", message: "User is not found");

                                        return OperationResult.NotFound<AuthenticatedUserDto>();

                                    case StatusOperation.AccessDenied:
                                        return OperationResult.AccessDenied<AuthenticatedUserDto>();

                                    case StatusOperation.Aborted:
                                        return OperationResult.Abort<AuthenticatedUserDto>();

                                    default:
                                        throw new ArgumentOutOfRangeException();
                                }

                                break;

                            // A local abort returns without trying LDAP or writing an audit
                            // record.
                            case StatusOperation.Aborted:
                                return OperationResult.Abort<AuthenticatedUserDto>();

                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        break;
                    }


                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // Only a Success result reaches this point.
        var user = authenticateCredentialsResult.Result.User;

        // Check user's license
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Validate license"))
        {
            // A license is allocated from the rules only for a user who has never logged in (no
            // LastLoginDate) and holds no active license. Because && short-circuits, users who
            // have logged in before, or who already hold a license, skip both calls. Login fails
            // here only when allocation also returns false.
            if (user.LastLoginDate is null && !await _licensesService.IsUserHasActiveLicenseAsync(user.Id)
             && !await _licenseRuleService.AllocateToNewUser(user.Id))
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login,
                                                                ImportanceLevel.Info,
                                                                "User",
                                                                user.UserName,
                                                                user.Id,
                                                                null, "Failed", message: "User's license is invalid",
                                                                user: user);

                return OperationResult.Error<AuthenticatedUserDto>(new UserNotHaveLicenseException(user.UserName));
            }


            // Runs for every credential login, including a user who was just allocated a license
            // above, and fails with the same audit message and exception.
            if (!await _licensesService.CheckUserLicenseAsync(user.Id))
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login,
                                                                ImportanceLevel.Info,
                                                                "User",
                                                                user.UserName,
                                                                user.Id,
                                                                null, "Failed", message: "User's license is invalid",
                                                                user: user);

                return OperationResult.Error<AuthenticatedUserDto>(new UserNotHaveLicenseException(user.UserName));
            }
        }

        // Declared here so they outlive the trace scope that fills them.
        string? newAccessToken;
        string? newRefreshToken;

        // report: false requests an ordinary access token (not a report one) with a fresh refresh token.
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Generate tokens"))
            (newAccessToken, newRefreshToken) = await _jwtSecurityTokenService.GetNewAccessAndRefreshTokensAsync(user, cToken, report: false);

        // The authentication type stored with the token is what the refresh overload later copies
        // onto reissued tokens.
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Save token result"))
        {
            await _userTokenService.AddNewUserTokenAsync(user.Id, newAccessToken, newRefreshToken, authenticateCredentialsResult.Result.AuthenticationType, cToken);
        }

        // Reading the claim here, after the password policy check, lets a flag raised above reach
        // the result.
        var claimHelper = new UserClaimsHelper(_userManager, user);

        UserAccessibleSectionsDto accessibleSections;

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Calculate accessible sections"))
        {
            // Computed after the tokens are saved; the Cpm value found here also decides whether
            // the frontend URL is sent.
            accessibleSections = await GetAccessibleSectionsAsync(user.Id, cToken);
        }

        // cpmFrontendUrl is set only when the Cpm section is open (1). Otherwise the client gets null.
        var result = new AuthenticatedUserDto(userName: user.UserName,
                                              displayName: user.DisplayName,
                                              accessToken: newAccessToken,
                                              refreshToken: newRefreshToken,
                                              authenticationType: authenticateCredentialsResult.Result.AuthenticationType,
                                              accessibleSections: accessibleSections,
                                              passwordChangeRequired: await claimHelper.GetPassChangeRequiredClaim(),
                                              cpmFrontendUrl: accessibleSections.Cpm == 1 ? _cpmSettings.FrontendUrl : null);

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Update startup data sources"))
        {
            try
            {
                await UpdateStartupDataSourcesAsync(0, cToken);
            }
            catch (UpdateStartupDataSourcesException ex)
            {
                return OperationResult.Error<AuthenticatedUserDto>(ex);
            }
        }

        // The login is recorded before the session is cleared, and both happen only after the
        // response object has been built.
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Finalize login"))
        {
            // Resets the failed-attempt counter, stamps the login time and writes the success
            // audit; database update failures inside it are logged and do not fail the login.
            await SuccessfullyLoginAsync(user, cToken);

            // Clears whatever session the session manager holds for this user on each successful
            // credential login.
            await _userSessionManager.ClearSessionAsync(user.Id, cToken);
        }

        return OperationResult.Success(result);
    }

    /// <summary>
    /// Each section is 1 when open and 0 when closed. Administrators get Directories, Data and
    /// Admin outright; other users earn them through directory ownership or read rights, the
    /// active-pro check and admin page rights. Cpm follows the CPM license alone for both groups.
    /// For example, a non-admin with a read grant on one directory and no admin pages gets
    /// Directories 1 and Admin 0.
    /// </summary>
    private async Task<UserAccessibleSectionsDto> GetAccessibleSectionsAsync(string userId, CancellationToken cToken = default)
    {
        // Queried before the admin check because Cpm depends only on the license.
        var accessToCpm = await _licensesService.IsCPMLicenseEnabledAsync();

        if (await _usersService.IsUserAdmin(userId))
            return new UserAccessibleSectionsDto
            {
                Directories = 1,
                Data        = 1,
                Admin       = 1,
                Cpm         = accessToCpm ? 1 : 0
            };

        // Directories is open when the user owns an unlocked shared directory (everyone owns a
        // personal one), or has View access to any directory. Because of ||, the access query runs only when the user owns no
        // such directory.
        var directories = await _db.Directories.AnyAsync(p => p.DirectoryType == DirectoryType.Shared && p.OwnerId == userId && !p.Locked, cToken)
                       || (await (await _accessCheckerFacade.WithUser(userId)
                                                            .GetAccessibleResourcesAsync<Directory, int>(AllowOperationType.Read, cToken))
                                                           .AnyAsync());


        // The Data section is opened by the active-pro check alone.
        var data = await _usersService.UserIsActivePro(userId);


        var accessibleAdminPages = await _adminAccessService.GetAccessibleAdminPages(userId);

        // A null page list counts the same as an empty one, and Admin stays 0.
        var admin = accessibleAdminPages.Pages != null && accessibleAdminPages.Pages.Any();

        return new UserAccessibleSectionsDto
        {
            Directories = directories ? 1 : 0,
            Data        = data ? 1 : 0,
            Admin       = admin ? 1 : 0,
            Cpm         = accessToCpm ? 1 : 0
        };
    }

    private async Task UpdateStartupDataSourcesAsync(int retryCount, CancellationToken cToken = default)
    {
    }

    /// <summary>
    /// Refresh login. Checks run in a fixed order: blocked token, stored token record, name claim
    /// in the token, existing user, active user, license; the first failure returns. It then issues
    /// and saves a new pair and sets LastLoginDate directly. It skips the failed-count reset,
    /// session clearing, license allocation and success audit that the credential login performs.
    /// </summary>
    public async Task<OperationResult<AuthenticatedUserDto>> AuthenticateAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        ZaldeTecUser? user;
        UserToken? previousUserToken;

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Validate refresh token"))
        {
            // A blocked refresh token is rejected before its stored record is looked up.
            if (await _userTokenService.IsRefreshTokenBlockedAsync(refreshToken, cancellationToken))
                return OperationResult.Error<AuthenticatedUserDto>(new RefreshTokenIsBlockedException());


            var userTokenResult = await _userTokenService.GetUserTokenByRefreshToken(refreshToken, cancellationToken);

            // Any lookup that does not succeed, whatever its status, becomes NotFound.
            if (userTokenResult.Status != StatusOperation.Success)
                return OperationResult.NotFound<AuthenticatedUserDto>();

            previousUserToken = userTokenResult.Result;

            // The user is identified from the name claim inside the refresh token itself; the
            // stored record found above supplies only the authentication type.
            var claimsIdentity = _jwtSecurityTokenService.GetUserClaimsFromToken(refreshToken);

            var userName = claimsIdentity.Claims.FirstOrDefault(f => f.Type == ClaimsIdentity.DefaultNameClaimType)?.Value;

            // A token with a missing or empty name claim is treated as invalid rather than not
            // found.
            if (string.IsNullOrEmpty(userName))
                return OperationResult.Error<AuthenticatedUserDto>(new InvalidRefreshTokenException());


            user = await _userManager.FindByNameAsync(userName);

            // A name that no longer matches an account also makes the token invalid.
            if (user == null)
                return OperationResult.Error<AuthenticatedUserDto>(new InvalidRefreshTokenException());

            // Inactive users cannot refresh; they get the same UserInactiveException type the
            // local login reports.
            if (!user.IsActive)
                return OperationResult.Error<AuthenticatedUserDto>(new UserInactiveException(user.UserName, user.Id));
        }

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Validate license"))
        {
            // Only an existing license is checked; unlike a first credential login, none is
            // allocated here.
            if (!await _licensesService.CheckUserLicenseAsync(user.Id))
                return OperationResult.Error<AuthenticatedUserDto>(new UserNotHaveLicenseException(user.UserName));
        }

        string newAccessToken;
        string newRefreshToken;

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Generate tokens"))
            (newAccessToken, newRefreshToken) = await _jwtSecurityTokenService.GetNewAccessAndRefreshTokensAsync(user, cancellationToken, report: false);

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Save token result"))
        {
            // The earlier authentication type is carried forward, so a session started through
            // Negotiate stays marked Negotiate across refreshes.
            await _userTokenService.AddNewUserTokenAsync(user.Id, newAccessToken, newRefreshToken, previousUserToken.AuthenticationType, cancellationToken);
        }

        var claimHelper = new UserClaimsHelper(_userManager, user);

        UserAccessibleSectionsDto accessibleSections;

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Calculate accessible sections"))
        {
            accessibleSections = await GetAccessibleSectionsAsync(user.Id, cancellationToken);
        }

        var result = new AuthenticatedUserDto(userName: user.UserName,
                                              displayName: user.DisplayName,
                                              accessToken: newAccessToken,
                                              refreshToken: newRefreshToken,
                                              authenticationType: previousUserToken.AuthenticationType,
                                              accessibleSections: accessibleSections,
                                              passwordChangeRequired: await claimHelper.GetPassChangeRequiredClaim(),
                                              cpmFrontendUrl: accessibleSections.Cpm == 1 ? _cpmSettings.FrontendUrl : null);

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Finalize login"))
        {
            // Only LastLoginDate changes here; AccessFailedCount and the last action time keep
            // their values.
            user.LastLoginDate = DateTime.UtcNow;
            // Cancellation is checked after the new tokens are already saved, so a cancelled
            // refresh leaves them stored while the caller gets an OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
            await _userManager.UpdateAsync(user);
        }

        return OperationResult.Success(result);
    }

    /// <summary>
    /// Records a successful credential login. It resets the failed-attempt counter, stamps
    /// LastLoginDate in UTC, notes the last action time, saves the user, and writes a success audit
    /// whose changed parameters hold only the user name. Database update exceptions are caught and
    /// logged, so the caller treats the login as successful either way.
    /// </summary>
    private async Task SuccessfullyLoginAsync(ZaldeTecUser user, CancellationToken cancellationToken = default)
    {
        try
        {
            user.AccessFailedCount = 0;

            user.LastLoginDate = DateTime.UtcNow;

            // Runs before the cancellation check, so the last action time is set even when the
            // rest is cancelled.
            _tokenLifetimeService.SetLastActionTime(user.Id);

            // OperationCanceledException is not a DbUpdateException, so it escapes both catch
            // clauses and reaches the caller.
            cancellationToken.ThrowIfCancellationRequested();

            // One entry, the UserName, is the only changed parameter attached to the audit record.
            var changedParameters = new List<ChangedParameterRecord>
            {
                new()
                {
                    ParameterName = nameof(ZaldeTecUser.UserName),
                    Value         = user.UserName
                }
            };

            // The audit record is written only after this update returns; if either call throws a
            // database update exception, the catches below handle it.
            await _userManager.UpdateAsync(user);

            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Login,
                                                            ImportanceLevel.Info,
                                                            "User",
                                                            user.UserName,
                                                            user.Id,
                                                            changedParameters,
                                                            "Success",
                                                            "Login by user",
                                                            user);
        }
        catch (DbUpdateConcurrencyException cce)
        {
            // Only entries for ZaldeTecUser are examined. For each one, every property's proposed
            // and stored value goes into a single log line. The stored values then become the
            // entry's original values, which refreshes the concurrency baseline for this tracked
            // entity; nothing is saved again here.
            foreach (var entry in cce.Entries)
            {
                if (entry.Entity is ZaldeTecUser)
                {
                    var sb = new StringBuilder();

                    var proposedValues = entry.CurrentValues;

                    var databaseValues = await entry.GetDatabaseValuesAsync(cancellationToken);

                    foreach (var property in proposedValues.Properties)
                    {
                        var proposedValue = proposedValues[property];
                        var databaseValue = databaseValues[property];

                        // Properties are appended back to back without a separator, giving text
                        // such as "Name [A] Current [1] Database [2]Name [B] ...".
                        sb.Append($"Name [{property.Name}] Current [{proposedValue}] Database [{databaseValue}]");
                    }

                    _logger.LogInformation("Ошибка {DbUpdateConcurrencyExceptionName} [Пользователь уже обновлен] [Данные] - {Sb} [Метод] - {SuccessfullyLoginAsyncName} {ExMessage}",
                                           nameof(DbUpdateConcurrencyException),
                                           sb,
                                           nameof(SuccessfullyLoginAsync),
                                           cce.Message);

                    entry.OriginalValues.SetValues(databaseValues);
                }
            }
        }
        catch (DbUpdateException e)
        {
            // This catch must follow the concurrency one because DbUpdateConcurrencyException
            // derives from DbUpdateException. Other update failures are logged at Information
            // level and swallowed.
            _logger.LogInformation("Ошибка {DbUpdateExceptionName} метод - {SuccessfullyLoginAsyncName} {ExMessage}",
                                   nameof(DbUpdateException),
                                   nameof(SuccessfullyLoginAsync),
                                   e.Message);
        }
    }

    /// <summary>
    /// Extracts the ticket that follows the Negotiate scheme name in an Authorization header. For
    /// "Negotiate abc" the header starts with the scheme, so the single character after it is
    /// skipped and "abc" remains. A bare "Negotiate" has nothing after the prefix and yields an
    /// empty ticket, which is reported as an error.
    /// </summary>
    private static IOperationResult<string> GetKerberosTicketFromAuthHeader(string? authHeader)
    {
        // Null and empty headers both count as missing.
        if (String.IsNullOrEmpty(authHeader))
            return OperationResult.Error<string>(new AuthorizationHeaderNotFoundException("Authorization header not found"));

        // The scheme test is a case-sensitive substring check, so "negotiate abc" is rejected
        // here.
        if (!authHeader.Contains("Negotiate"))
            return OperationResult.Error<string>(new AuthorizationHeaderNotFoundException("Authorization scheme is missing. Negotiate required"));


        string ticket;

        if (authHeader.StartsWith("Negotiate"))
        {
            const string Prefix = "Negotiate";
            ticket = authHeader.Length > Prefix.Length ? authHeader[(Prefix.Length + 1)..] : string.Empty;
        }
        else
        {
            ticket = authHeader["Negotiate".Length..].Trim();
        }

        // Rejects headers that name the scheme but carry nothing after it.
        if (String.IsNullOrEmpty(ticket))
            return OperationResult.Error<string>(new AuthorizationHeaderNotFoundException("Authorization ticket is empty"));

        // The ticket is returned as text, without any further check of its content.
        return OperationResult.Success<string>(ticket);
    }
}
