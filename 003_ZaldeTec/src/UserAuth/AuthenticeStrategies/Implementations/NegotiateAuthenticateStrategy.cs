/*
 * Authenticates a user from a Kerberos/Negotiate ticket and maps the outcome to an operation
 * result. The ticket is first validated into a claims identity, and the account name is reduced to
 * a bare login. An existing local user with that name is accepted directly. Otherwise, the user is
 * looked up through enabled lazy-load LDAP connectors, imported (with an audit of the import), and
 * then found again through its external "Active Directory" login. Some failures come back as Error
 * results and others are thrown as exceptions.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Exceptions.UserAuth;
using ZaldeTec.Exceptions.UserAuth.Kerberos;
using ZaldeTec.Exceptions.UserConnector;
using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.Dto;
using ZaldeTec.Services.ImportLdapGroupAndUsers.Helpers;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.UserAuth.Kerberos.Interfaces;

namespace ZaldeTec.UserAuth.AuthenticeStrategies.Implementations;

public sealed class NegotiateAuthenticateStrategy : INegotiateAuthenticateStrategy
{
    private readonly IKerberosTicketAuthenticator _authenticator;
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly IAuditService _auditService;
    private readonly ILdapUserCatalog _ldapUserCatalog;
    private readonly IUserConnectorService<ZALDETEC.ExternalUserImport.DTO.LdapUserConnector> _userConnectorService;
    private readonly IImportGroupAndUsersService _importGroupAndUsersService;
    /// <summary>
    /// The raw ticket string is kept trimmed and can only be read inside this class.
    /// </summary>
    public string Ticket { private get; init; }

    public AuthenticationType AuthenticationType { get; init; } = AuthenticationType.Negotiate;


    #region Constructor
    public NegotiateAuthenticateStrategy(string ticket, 
        IKerberosTicketAuthenticator authenticator,
        UserManager<ZaldeTecUser> userManager,
        IAuditService auditService,
        ILdapUserCatalog ldapUserCatalog, 
        IUserConnectorService<ZALDETEC.ExternalUserImport.DTO.LdapUserConnector> userConnectorService,
        IImportGroupAndUsersService importGroupAndUsersService)
    {
        ArgumentException.ThrowIfNullOrEmpty(ticket, nameof(ticket));
        
        Ticket = ticket.Trim();
        
        _authenticator = authenticator;
        _userManager = userManager;
        _auditService = auditService;
        _ldapUserCatalog = ldapUserCatalog;
        _userConnectorService = userConnectorService;
        _importGroupAndUsersService = importGroupAndUsersService;
    }
    #endregion

    #region Public Methods
    public async Task<IOperationResult<ZaldeTecUserIdentityDto>> GetAuthenticatedUserAsync(
        CancellationToken cToken = default)
    {
        System.Security.Claims.ClaimsIdentity? identityFromTicket;
        try
        {
            // Any exception thrown during ticket validation is wrapped in a
            // KerberosTicketException and returned as an Error, not rethrown.
            identityFromTicket = await _authenticator.AuthenticeAsync(Ticket, cToken);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<ZaldeTecUserIdentityDto>(
                new KerberosTicketException(Ticket, "An error occured while validate kerberos ticket", ex));
        }

        if (identityFromTicket == null)
        {
            return OperationResult.Error<ZaldeTecUserIdentityDto>(
                new KerberosTicketException(Ticket, "Can not get identity from kerberos ticket"));
        }

        var claimsIdentity = new System.Security.Claims.ClaimsPrincipal(identityFromTicket);
        // The pattern requires a non-null Identity whose IsAuthenticated is true, so an
        // unauthenticated identity is rejected here.
        if (claimsIdentity.Identity is not { IsAuthenticated: true })
        {
            return OperationResult.Error<ZaldeTecUserIdentityDto>(
                new KerberosTicketException(Ticket, "Error while get user data from ticket"));
        }


        var kerberosUserLogin = GetUserNameFromIdentity(claimsIdentity.Identity);
        
        // A local match ends the flow, so no connector or LDAP calls are made for users who
        // already exist.
        var user = await _userManager.FindByNameAsync(kerberosUserLogin);
        if (user != null)
        {
            var canAuthResult = user.CanAuthenticate();
            if (user.CanAuthenticate().Status != StatusOperation.Success)
            {
                return OperationResult.Error<ZaldeTecUserIdentityDto>(canAuthResult.Exception);
            }

            return OperationResult.Success(new ZaldeTecUserIdentityDto(user, AuthenticationType));
        }
        
        // Without an enabled connector an unknown user cannot be provisioned, so this returns an
        // Error before any connector is queried.
        var anyConnectorExist =
            await _userConnectorService.IsAnyConnectorEnabledAsync(cToken);

        if (anyConnectorExist == false)
        {
            return OperationResult.Error<ZaldeTecUserIdentityDto>(
                new UserConnectorNotFoundEnabledException("Enabled connectors not found"));
        }
            
        var activeDirectoryConnectorsResult =
            await _userConnectorService.GetActiveConnectorsAsync(cToken);

        IOperationResult<LdapAuth> ldapUser;

        switch (activeDirectoryConnectorsResult.Status)
        {
            case StatusOperation.Success:
            {
                // Only connectors with lazy loading enabled are passed to the LDAP catalog.
                var activeDirectoryLazyConnectors = activeDirectoryConnectorsResult.Result
                    .Where(x => x.UseLazyLoad).ToList();

                // Having no lazy connector throws instead of returning an Error, as does a
                // NotFound status, while any status other than the three listed throws
                // ArgumentOutOfRangeException.
                if (!activeDirectoryLazyConnectors.Any())
                {
                    throw new UserConnectorNotFoundEnabledException("Enabled lazy connectors not found");
                }

                ldapUser = await _ldapUserCatalog.LazyAuthenticateKerberosUserAsync(activeDirectoryLazyConnectors,
                    kerberosUserLogin, cToken);
                break;
            }
            case StatusOperation.Exception:
                return OperationResult.Error<ZaldeTecUserIdentityDto>(
                    activeDirectoryConnectorsResult.Exception);
            
            case StatusOperation.NotFound:
                throw new UserConnectorNotFoundEnabledException("Enabled lazy connectors not found");
            default:
                throw new ArgumentOutOfRangeException();
        }
        
        
        LdapAuth? ldapAuthResult;

        switch (ldapUser.Status)
        {
            // On success, the single LDAP user record is imported through its connector with
            // isAuth set, and the import result is audited. That result is not checked here, so
            // flow continues to the login lookup either way.
            case StatusOperation.Success:
                ldapAuthResult = ldapUser.Result;
                var importLdapUserResult =
                    await _importGroupAndUsersService.ImportUsersAsync(
                        ldapAuthResult.UserData.ToArraySingleElement(), ldapAuthResult.ConnectorId,
                        isAuth: true, cToken);
                await new ImportAuditHelper(_auditService).AuditImportUsersResultAsync(importLdapUserResult);
                break;
            case StatusOperation.Exception:
                return OperationResult.Error<ZaldeTecUserIdentityDto>(ldapUser.Exception);
            case StatusOperation.NotFound:
                // NotFound becomes an unauthenticated placeholder, so the code below skips the
                // lookup and returns NotFound.
                ldapAuthResult = new LdapAuth { Authenticated = false };
                break;
            case StatusOperation.Aborted:
                return OperationResult.Abort<ZaldeTecUserIdentityDto>();
            default:
                throw new ArgumentOutOfRangeException();
        }




        if (ldapAuthResult is { Authenticated: true })
        {
            // The imported account is found through its external login for the "Active Directory"
            // provider using the LDAP ProviderKey, not by user name.
            user =
                await _userManager.FindByLoginAsync("Active Directory",
                    ldapAuthResult.ProviderKey);

            if (user != null)
            {
                return OperationResult.Success(new ZaldeTecUserIdentityDto(user, AuthenticationType));
            }
        }


        // This is reached when LDAP did not authenticate the user or when no account is linked to
        // the returned provider key.
        return OperationResult.NotFound<ZaldeTecUserIdentityDto>();
    }

    #endregion

    #region Private Methods

    private static string GetUserNameFromIdentity(System.Security.Principal.IIdentity identity)
    {
        var login = identity.Name;
        
        if (!string.IsNullOrEmpty(login))
        {
            if (login.Contains('\\'))
            {
                login = login.Split('\\').Last();
            }

            if (login.Contains('@'))
            {
                login = login.Split('@').First();
            }
        }

        return login;
    }
    
    #endregion
}
