/*
 * Authenticates users for the application and manages the directory connections this relies on. A
 * credential login first tries the local Identity store, then falls back to LDAP connectors, or to
 * the Active Directory provider when no connector is enabled. A directory match is mapped back to
 * a local user through its "Active Directory" external login. A failed credential login raises the
 * user's failed-access counter and, per the FailedAccessAttempts setting, can deactivate or
 * time-lock the user. The Kerberos path validates a ticket, strips the domain or realm from the
 * principal name and resolves the user the same way, reporting through operation results instead
 * of a boolean. The remaining methods pass through to the providers to list directory users and
 * check LDAP and OpenId connectivity.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.SerializationTypes;
using ZaldeTec.UserAuth;
using ZaldeTec.UserAuth.Kerberos;
using ZaldeTec.UserAuth.Ldap;
using SerializationSettings = ZaldeTec.Core.SerializationTypes.Settings;
using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Services;

/// <summary>
/// Сервис авторизации
/// </summary>
public class AuthService
{
    /// <summary>
    /// Keys into the deserialized FailedAccessAttempts setting dictionary; each lookup on a missing
    /// key throws, which the credential login's catch turns into a failed login.
    /// </summary>
    private const string FAILED_ACCESS_COUNT = "FailedAccessCount";
    private const string BLOCKED_ON_SETTINGS = "BlockedOnSettings";
    private const string FAILED_ACCESS_ACTION = "FailedAccessAction";
    private const string ENABLED = "Enabled";

    /// <summary>
    /// Identity users are read through the user manager, while counter and lockout changes are
    /// saved through the identity database context.
    /// </summary>
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly ILdapProvider _ldapProvider;
    private readonly ActiveDirectoryProvider _activeDirectoryProvider;
    private readonly ApplicationIdentityDatabaseContext _identityDb;
    private readonly ZaldeTecDatabaseContext _db;
    private readonly OpenIdProvider _openIdProvider;
    private readonly ILogger<AuthService> _logger;
    private readonly KerberosAuthTicketValidator _ticketValidator;

    /// <summary>
    /// Сервис авторизации
    /// </summary>
    public AuthService(UserManager<ZaldeTecUser> userManager,
        ILdapProvider ldapProvider,
        ActiveDirectoryProvider activeDirectoryProvider,
        OpenIdProvider openIdProvider,
        ApplicationIdentityDatabaseContext identityDb,
        ZaldeTecDatabaseContext db,
        ILogger<AuthService> logger,
        KerberosAuthTicketValidator ticketValidator)
    {
        _userManager = userManager;
        _ldapProvider = ldapProvider;
        _activeDirectoryProvider = activeDirectoryProvider;
        _openIdProvider = openIdProvider;
        _identityDb = identityDb;
        _db = db;
        _logger = logger;
        _ticketValidator = ticketValidator;
    }

    /// <summary>
    /// Метод авторизации пользователя
    /// </summary>
    /// <param name="username">имя пользователя</param>
    /// <param name="password">пароль</param>
    public async Task<ZaldeTecUserIdentity> GetAuthenticatedUserByCredentials(string username, string password)
    {
        // The result starts as a failed local login; each success branch sets the user, the flag
        // and, for directory logins, the authentication type.
        ZaldeTecUserIdentity result = new() { IsAuth = false, AuthenticationType = AuthenticationType.LocalCredentials };
        try
        {
            var user = await _userManager.FindByNameAsync(username);
            if (user != null)
            {
                // A local user who is blocked or gives a wrong password is not rejected here but
                // falls through to directory authentication with the same credentials.
                if (!IsBlocked(user) && await _userManager.CheckPasswordAsync(user, password))
                {
                    result.User = user;
                    result.IsAuth = true;

                    return result;
                }
            }

            LdapAuth? ldapAuth;

            // Configured LDAP connectors take precedence; the Active Directory provider is used
            // only when no connector is enabled.
            if (await _ldapProvider.IsAnyConnectorEnabledAsync())
            {
                var operation = await _ldapProvider.AuthenticateAsync(username, password);

                switch (operation.Status)
                {
                    case StatusOperation.Success:
                        ldapAuth = operation.Result;
                        break;
                    case StatusOperation.Exception:
                        throw operation.Exception!;
                    // When the regular LDAP lookup finds no such user, a lazy authentication is
                    // attempted; its NotFound and AccessDenied both end as an unauthenticated
                    // result.
                    case StatusOperation.NotFound:
                        var activeDirectoryOperation =
                            await _ldapProvider.LazyAuthenticateAsync(username, password, CancellationToken.None);
                        switch (activeDirectoryOperation.Status)
                        {
                            case StatusOperation.Success:
                                ldapAuth = activeDirectoryOperation.Result;
                                break;
                            case StatusOperation.Exception:
                                throw operation.Exception!;
                            case StatusOperation.NotFound:
                            case StatusOperation.AccessDenied:
                                ldapAuth = new LdapAuth { Authenticated = false };
                                break;
                            case StatusOperation.Aborted:
                                throw new OperationCanceledException();
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        break;
                    case StatusOperation.AccessDenied:
                        ldapAuth = new LdapAuth { Authenticated = false };
                        break;
                    // Aborted, exception and unknown statuses all throw, and the catch at the end
                    // of the method reports them as a failed login.
                    case StatusOperation.Aborted:
                        throw new OperationCanceledException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                ldapAuth = _activeDirectoryProvider.Authenticate(username, password);
            }

            if (ldapAuth.Authenticated)
            {
                // A directory success only counts if a local user is linked to the directory
                // account's provider key under the "Active Directory" login provider.
                user = await _userManager.FindByLoginAsync("Active Directory", ldapAuth.ProviderKey);
                if (user != null && !IsBlocked(user))
                {
                    result.User = user;
                    result.IsAuth = true;
                    result.AuthenticationType = AuthenticationType.ActiveDirectoryCredentials;
                    return result;
                }
            }

            // Here user is either the local user found by name or, after a directory success, the
            // linked user (possibly null). Failures are counted only when that user is not
            // currently locked out.
            if (user != null && (user.LockoutEnd == null || (user.LockoutEnd < DateTime.UtcNow)))
            {
                var settings = await _db.Settings.FirstOrDefaultAsync(x => x.Key == SettingKeys.FailedAccessAttempts);
                // If the settings row is missing, an empty string is deserialized, which throws,
                // so the login is reported as failed without touching the counter.
                var failedSettings =
                    JsonSerializer.Deserialize<SerializationSettings>(settings?.Value ?? string.Empty);
                // An unparsable Enabled value leaves failedBlocker false, so failures are not
                // counted at all.
                bool.TryParse(failedSettings!.Setting[ENABLED].Value, out var failedBlocker);

                if (failedBlocker)
                {
                    user.AccessFailedCount += 1;
                    // The incremented counter is saved before the threshold check, so it persists
                    // even if a later step throws.
                    await _identityDb.SaveChangesAsync();
                    int.TryParse(failedSettings.Setting[FAILED_ACCESS_COUNT].Value,
                        out var failedAccessCount);

                    // With FailedAccessCount "3", the third consecutive failure makes the count 3
                    // and triggers blocking; an unparsable count parses as 0, so any failure
                    // blocks.
                    if (user.AccessFailedCount >= failedAccessCount)
                    {
                        int.TryParse(
                            failedSettings.Setting[BLOCKED_ON_SETTINGS].Value,
                            out var minutes);
                        // Only the option whose IsSelected string equals "true" is applied; if
                        // none is selected nothing is blocked and the counter keeps growing.
                        var blockedSettings = failedSettings.Setting[FAILED_ACCESS_ACTION]
                            .Options
                            .FirstOrDefault(x => x.IsSelected == "true");
                        if (blockedSettings != null)
                        {
                            await BlockUserTask(user, blockedSettings, minutes);
                            // After the block is applied the counter is reset to zero, so counting
                            // starts over once the user can log in again.
                            await ZeroingIfSuccessfulLogin(user);
                        }
                    }
                }
            }
        }
        catch
        {
            // Any exception, including cancellation, is swallowed and reported only as an
            // unauthenticated result.
            result.IsAuth = false;
        }

        return result;
    }

    /// <summary>
    /// Метод авторизации по kerberos-тикет
    /// </summary>
    /// <param name="ticket">kerberos-тикет</param>
    /// <param name="cToken">токен для отмены задачи</param>
    public async Task<IOperationResult<ZaldeTecUserIdentity>> GetAuthenticatedUserByKerberosTicketAsync(string ticket, CancellationToken cToken = default)
    {
        ZaldeTecUserIdentity result = new()
        {
            IsAuth = false,
            AuthenticationType = AuthenticationType.Negotiate
        };
        // A validator exception or a null identity returns an error result before any user lookup.
        ClaimsIdentity? identity;
        try
        {
            identity = await _ticketValidator.IsValid(ticket);
        }
        catch (Exception e)
        {
            _logger.LogError(e,
                "Error while negotiate auth");
            return OperationResult.Error<ZaldeTecUserIdentity>(e);
        }

        if (identity == null)
        {
            _logger.LogError(
                "Error while negotiate auth. Can not get identity from kerberos ticket");
            return OperationResult.Error<ZaldeTecUserIdentity>(
                exception: new KerberosException("Can not get identity from kerberos ticket"));
        }

        var claimPrincipal = new ClaimsPrincipal(identity);
        // The identity must exist and report IsAuthenticated; otherwise the ticket is treated as
        // unusable.
        if (claimPrincipal.Identity is not { IsAuthenticated: true })
        {
            _logger.LogError(
                "Error while get user data from ticket.\nIsAuth: {IsAuth}\nUserName: {UserName}",
                claimPrincipal.Identity?.IsAuthenticated ?? false,
                claimPrincipal.Identity?.Name ?? string.Empty);
            return OperationResult.Error<ZaldeTecUserIdentity>(
                exception: new KerberosException("Error while get user data from ticket"));
        }

        _logger.LogInformation(
            "Successfully getting info from kerberos ticket.\nIsAuth: {IsAuth}\nUserName: {UserName}",
            claimPrincipal.Identity.IsAuthenticated,
            claimPrincipal.Identity.Name);

        // The bare account name, without domain or realm, is used as the local user name.
        var userName = GetUserName(claimPrincipal.Identity);
        try
        {
            // Unlike the credential path, Kerberos failures never change the failed-access counter
            // or lockout.
            var user = await _userManager.FindByNameAsync(userName);
            if (user != null && !IsBlocked(user))
            {
                result.User = user;
                result.IsAuth = true;
                return OperationResult.Success(result);
            }

            if (await _ldapProvider.IsAnyConnectorEnabledAsync(cToken))
            {
                var operation = await _ldapProvider.LazyAuthenticateKerberosUserAsync(userName, cToken);
                // Statuses without an arm, such as AccessDenied, reach the default arm and throw;
                // the catch below turns every throw into an error result.
                var ldapAuth = operation.Status switch
                {
                    StatusOperation.Success => operation.Result,
                    StatusOperation.Exception => throw operation.Exception!,
                    StatusOperation.NotFound => new LdapAuth { Authenticated = false },
                    StatusOperation.Aborted => throw new OperationCanceledException(),
                    _ => throw new ArgumentOutOfRangeException()
                };

                if (ldapAuth.Authenticated)
                {
                    user = await _userManager.FindByLoginAsync("Active Directory", ldapAuth.ProviderKey);
                    if (user != null && !IsBlocked(user))
                    {
                        result.User = user;
                        result.IsAuth = true;
                        return OperationResult.Success(result);
                    }
                }
            }

            // NotFound with a null result means the ticket was valid but no unblocked local or
            // linked user matched.
            return OperationResult.NotFound<ZaldeTecUserIdentity>(result: null);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while retrieving user data");
            return OperationResult.Error<ZaldeTecUserIdentity>(e);
        }
    }

    /// <summary>
    /// Метод обнуления количества неудачных авторизаций
    /// </summary>
    public Task ZeroingIfSuccessfulLogin(ZaldeTecUser user)
    {
        // Sets the counter on the given user and persists it through the identity context; the
        // caller needs no separate save.
        user.AccessFailedCount = 0;
        return _identityDb.SaveChangesAsync();
    }

    /// <summary>
    /// Метод, выполняющий получение списка пользователей AD по подключениям.
    /// </summary> 
    /// <param name="connectors">настройки сервиса AD</param>
    /// <param name="cToken">токен для отмены задачи</param>
    public async Task<IOperationResult<CollectionActiveDirectoryImportData>> GetADUsersByConnectorsAsync(
        IEnumerable<LdapUserConnectorDTO> connectors, CancellationToken cToken = default)
    {
        var ldapEnabled = await _ldapProvider.IsAnyConnectorEnabledAsync(cToken);
        // When no LDAP connector is enabled, the connectors are not queried and NotFound with a
        // null result is returned.
        var result = ldapEnabled switch
        {
            true => await _ldapProvider.GetActiveDirectoryUsersAsync(connectors, cToken),
            false => OperationResult.NotFound<CollectionActiveDirectoryImportData>(result: null)
        };

        return result;
    }

    /// <summary>
    /// Метод, выполняющий получение списка пользователей AD по подключению
    /// </summary>
    /// <param name="setting">настройки сервиса AD</param>
    /// <param name="cToken">токен для отмены задачи</param>
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    [SkipConcurrentExecution(timeoutInSeconds: 600)]
    public Task<IOperationResult<CollectionActiveDirectoryImportData>> GetADUsersByConnectorAsync(
        LdapUserConnectorDTO setting, CancellationToken cToken = default)
    {
        // Wraps the single connector in an array and reuses the multi-connector directory query.
        return _ldapProvider.GetActiveDirectoryUsersAsync(new[] { setting }, cToken);
    }

    /// <summary>
    /// Applies the selected failed-access action to the user and saves it; values other than
    /// MakeInactive and BlockedOn change nothing but are still saved.
    /// </summary>
    private async Task BlockUserTask(ZaldeTecUser user, Core.SerializationTypes.Setting options, int minutes)
    {
        // Throws if IsSelected is not a valid boolean string; the credential login only passes
        // options whose IsSelected is "true".
        var parse = bool.Parse(options.IsSelected);
        if (parse)
        {
            switch (options.Value)
            {
                case "MakeInactive":
                    user.Inactive = true;
                    break;
                case "BlockedOn":
                    // With BlockedOnSettings "15", LockoutEnd becomes now plus 15 minutes; an
                    // unparsable value gives 0 minutes, so the lock ends immediately.
                    var endBlockTime = DateTime.UtcNow.AddMinutes(minutes);
                    user.LockoutEnd = endBlockTime;
                    break;
            }

            await _identityDb.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Метод проверки доступа к LDAP
    /// </summary>
    /// <param name="setting">настройки подключения</param>
    /// <param name="cToken">токен для отмены задачи</param>
    public Task<IOperationResult> CheckLdapConnection(LdapUserConnectorDTO setting, CancellationToken cToken = default)
    {
        return _ldapProvider.CheckConnectionAsync(setting, cToken);
    }

    /// <summary>
    /// Метод проверки доступа к OpenId
    /// </summary>
    /// <param name="openIdUserConnectorDTO">DTO настроек openId</param>
    public async Task<IOperationResult> CheckOpenIdConnection(OpenIdUserConnectorDTO openIdUserConnectorDTO)
    {
        try
        {
            // The check returns a pair whose Key is the success flag and whose Value is the
            // message wrapped in the connection-failed exception.
            var check = await _openIdProvider.CheckConnection(openIdUserConnectorDTO.Url);
            if (check.Key)
            {
                return OperationResult.Success();
            }
            
            return OperationResult.Error(
                new UserConnectorConnectionFailedException(check.Value));
        }
        catch (Exception e)
        {
            // Exceptions thrown by the check are returned as a connection-failed error carrying
            // the original exception.
            return OperationResult.Error(
                new UserConnectorConnectionFailedException(e.Message, e));
        }

    }
    
    /// <summary>
    /// A user is blocked if marked inactive or if LockoutEnd lies in the future; a past LockoutEnd
    /// no longer blocks.
    /// </summary>
    private static bool IsBlocked(ZaldeTecUser user)
    {
        return user.Inactive == true || (user.LockoutEnd != null && user.LockoutEnd > DateTime.UtcNow);
    }

    private static string GetUserName(IIdentity identity)
    {
        var name = identity.Name;
        if (!string.IsNullOrEmpty(name))
        {
            if (name.Contains('\\'))
            {
                name = name.Split('\\').Last();
            }

            if (name.Contains('@'))
            {
                name = name.Split('@').First();
            }
        }

        return name;
    }
}
