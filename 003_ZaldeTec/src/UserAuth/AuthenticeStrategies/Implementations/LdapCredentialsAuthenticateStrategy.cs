/*
 * Authenticates a login and password against LDAP user connectors and maps the outcome to a local
 * identity account. GetAuthenticatedUserAsync first requires an enabled connector. A locally known
 * user is checked against the connector linked to that user. An unknown user, or one the linked
 * connector does not find, goes to lazy authentication across active lazy-load connectors, and a
 * successful lazy result is imported. Every path that reaches the end resolves the account through
 * its "Active Directory" external login, and the account's own check decides whether sign-in is
 * allowed.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Services;
using ZALDETEC.ExternalUserImport;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using OperationResult = ZaldeTec.Core.Operations.OperationResult;
using ZALDETEC.ExternalUserImport.Dto;
using ZaldeTec.Services.ImportLdapGroupAndUsers.Helpers;

namespace ZaldeTec.UserAuth.AuthenticeStrategies.Implementations;

/// <summary>
/// Each instance holds one pair of credentials, fixed at construction, and serves one
/// authentication attempt.
/// </summary>
public sealed class LdapCredentialsAuthenticateStrategy : ILdapCredentialsAuthenticateStrategy
{
    private readonly UserManager<Database.Entities.Identity.ZaldeTecUser> _userManager;
    private readonly IAuditService _auditService;
    private readonly ILdapUserCatalog _ldapUserCatalog;
    private readonly IUserConnectorService<ZALDETEC.ExternalUserImport.DTO.LdapUserConnector> _userConnectorService;
    private readonly IImportGroupAndUsersService _importGroupAndUsersService;

    public LdapCredentialsAuthenticateStrategy(string login, string password, UserManager<Database.Entities.Identity.ZaldeTecUser> userManager, IAuditService auditService, ILdapUserCatalog ldapUserCatalog, IUserConnectorService<ZALDETEC.ExternalUserImport.DTO.LdapUserConnector> userConnectorService, IImportGroupAndUsersService importGroupAndUsersService)
    {
        // These checks run before trimming, so a whitespace-only value passes here and is stored
        // as an empty string.
        ArgumentException.ThrowIfNullOrEmpty(login);
        ArgumentException.ThrowIfNullOrEmpty(password);

        Login = login.Trim();
        Password = password.Trim();
        _userManager = userManager;
        _auditService = auditService;
        _ldapUserCatalog = ldapUserCatalog;
        _userConnectorService = userConnectorService;
        _importGroupAndUsersService = importGroupAndUsersService;
    }

    /// <summary>
    /// The private getter means an object initializer can replace the credentials, but only this
    /// class can read them.
    /// </summary>
    public string Login { private get; init; }

    public string Password { private get; init; }

    /// <summary>
    /// Copied into the returned identity DTO, so callers can tell which strategy produced the user.
    /// </summary>
    public AuthenticationType AuthenticationType { get; init; } = AuthenticationType.LdapCredentials;

    /// <inheritdoc />
    public async Task<IOperationResult<ZaldeTecUserIdentityDto>> GetAuthenticatedUserAsync(CancellationToken cToken = default)
    {
        // With no enabled connector the attempt fails as an error rather than as NotFound, and
        // nothing else is queried.
        if (!await _userConnectorService.IsAnyConnectorEnabledAsync(cToken))
        {
            return OperationResult.Error<ZaldeTecUserIdentityDto>(
                new UserConnectorNotFoundEnabledException("Enabled user connectors not found")
            );
        }

        // This is a placeholder. Every switch branch below that does not return replaces it before
        // the Authenticated check.
        var ldapUserProvider = new LdapAuth();

        var user = await _userManager.FindByNameAsync(Login);
        if (user != null)
        {
            // Only the connector bound to this user is tried here. Other connectors come into play
            // only through the lazy fallback.
            var connectorResult = await _userConnectorService.GetUserConnectorByUserIdAsync(user.Id, cToken);

            var authenticateResult =
                await _ldapUserCatalog.AuthenticateAsync(connectorResult.Result, Login, Password, cToken);

            switch (authenticateResult.Status)
            {
                case StatusOperation.Success:
                    ldapUserProvider = authenticateResult.Result;
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error<ZaldeTecUserIdentityDto>(authenticateResult.Exception);
                // The linked connector does not know this login, so the code falls back to the
                // same lazy path used for users with no local account.
                case StatusOperation.NotFound:
                {
                    var lazyAuthenticateResult = await TryLazyAuthenticateAsync(cToken);
                    switch (lazyAuthenticateResult.Status)
                    {
                        case StatusOperation.Success:
                            ldapUserProvider = lazyAuthenticateResult.Result;

                            // Imports just the one authenticated LDAP entry into the connector
                            // that accepted the credentials. The import result is only audited,
                            // and the method continues whatever it contains.
                            var importUsersResult = await _importGroupAndUsersService.ImportUsersAsync(
                                ldapUserProvider.UserData.ToArraySingleElement(), ldapUserProvider.ConnectorId, true, cToken);

                            //Даже если после успешного входа в аккаунт импорт полтерпел неудачу, ему все равно нельзя войти, поскольку данные есть, но юзер не существует.
                            await new ImportAuditHelper(_auditService).AuditImportUsersResultAsync(importUsersResult);
                            break;
                        case StatusOperation.Exception:
                            return OperationResult.Error<ZaldeTecUserIdentityDto>(lazyAuthenticateResult.Exception);
                        case StatusOperation.AccessDenied:
                        case StatusOperation.NotFound:
                            ldapUserProvider = new LdapAuth { Authenticated = false };
                            break;
                        // Unlike the direct check, which returns an Abort result, a lazy abort
                        // here is raised as an exception.
                        case StatusOperation.Aborted:
                            throw new OperationCanceledException();
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    break;
                }
                case StatusOperation.AccessDenied:
                    ldapUserProvider = new LdapAuth { Authenticated = false };
                    break;
                case StatusOperation.Aborted:
                    return OperationResult.Abort<ZaldeTecUserIdentityDto>();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        else
        {
            // With no local account of this name, the only route is lazy authentication. A success
            // both signs in and creates the account through import.
            var lazyAuthenticateResult = await TryLazyAuthenticateAsync(cToken);
            switch (lazyAuthenticateResult.Status)
            {
                case StatusOperation.Success:
                    ldapUserProvider = lazyAuthenticateResult.Result;

                    var importUsersResult = await _importGroupAndUsersService.ImportUsersAsync(
                        ldapUserProvider.UserData.ToArraySingleElement(), ldapUserProvider.ConnectorId, true, cToken);

                    //Даже если после успешного входа в аккаунт импорт полтерпел неудачу, ему все равно нельзя войти, поскольку данные есть, но юзер не существует.
                    await new ImportAuditHelper(_auditService).AuditImportUsersResultAsync(importUsersResult);
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error<ZaldeTecUserIdentityDto>(lazyAuthenticateResult.Exception);
                case StatusOperation.AccessDenied:
                case StatusOperation.NotFound:
                    ldapUserProvider = new LdapAuth { Authenticated = false };
                    break;
                case StatusOperation.Aborted:
                    throw new OperationCanceledException();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // Cancellation is checked after authentication and import but before the identity lookup,
        // and it is reported as an Abort result rather than thrown.
        if (cToken.IsCancellationRequested)
        {
            return OperationResult.Abort<ZaldeTecUserIdentityDto>();
        }

        // The property pattern also rejects null. Failed or denied credentials carry Authenticated
        // = false and skip straight to NotFound.
        if (ldapUserProvider is { Authenticated: true })
        {
            // The account is found by its external login, keyed by the LDAP provider key, not by
            // the typed name. Only an imported or linked account can match.
            var zaldeTecUser = await _userManager.FindByLoginAsync("Active Directory", ldapUserProvider.ProviderKey);

            if (zaldeTecUser != null)
            {
                // The local account can still refuse sign-in. A non-success status is returned as
                // an error carrying that check's exception.
                var canAuthenticateResult = zaldeTecUser.CanAuthenticate();

                if (canAuthenticateResult.Status != StatusOperation.Success)
                {
                    return OperationResult.Error<ZaldeTecUserIdentityDto>(canAuthenticateResult.Exception!);
                }

                return OperationResult.Success(new ZaldeTecUserIdentityDto(zaldeTecUser, AuthenticationType));
            }
        }

        // NotFound covers bad or denied credentials and also an LDAP success that has no linked
        // local account.
        return OperationResult.NotFound<ZaldeTecUserIdentityDto>();
    }

    /// <summary>
    /// Активирует ленивую аутентификацию.
    /// Принцип работы ленивой аутентификации:
    ///     Получаем все существующие активные подключения, которые включили в себя ленивую аутентификацию
    ///     Если есть хотя бы одно активное подключение с признаком ленивой аутентификации, то идет процесс аутентификации пользователя.
    /// 
    /// Схема работы ленивой аутентификации:
    ///     Ленивая аутентификация включается для одного или более подключения информационной системы. 
    ///     При вводе учетных данных для входа в систему, выполняется проверка наличия пользователя в ранее добавленных подключениях информационных системы. 
    ///     Если пользователь существует, то осуществляется вход в систему, если пользователя нет – отказ.
    /// </summary>
    private async Task<IOperationResult<LdapAuth>> TryLazyAuthenticateAsync(CancellationToken cToken)
    {
        // Without an enabled lazy connector, lazy authentication ends in an error. Both callers
        // then return that error.
        if (!await _userConnectorService.IsAnyLazyConnectorEnabledAsync(cToken))
        {
            return OperationResult.Error<ZALDETEC.ExternalUserImport.Dto.LdapAuth>(
                new UserConnectorNotFoundEnabledException("Enabled lazy user connectors not found")
            );
        }

        var connectorOperationResult = await _userConnectorService.GetActiveConnectorsAsync(cToken);

        // Any status other than Success becomes a generic error, and the original failure detail
        // is not carried over.
        if (connectorOperationResult.Status is not StatusOperation.Success)
        {
            return OperationResult.Error<ZALDETEC.ExternalUserImport.Dto.LdapAuth>(
                new Exception("Failed to get active connectors")
            );
        }

        // Only active connectors with UseLazyLoad set are tried. The catalog's result, including
        // its status and the connector that matched, is passed back unchanged.
        var lazyConnectors = connectorOperationResult.Result.Where(dto => dto.UseLazyLoad).ToList();
        var lazyAuthResult = await _ldapUserCatalog.LazyAuthenticateAsync(lazyConnectors, Login, Password, cToken);

        return lazyAuthResult;
    }
}
