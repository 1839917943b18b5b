/*
 * Authenticates a user from a Kerberos ticket. The ticket is validated into a claims identity, and
 * the account name is reduced to a bare user name. If a local Identity user with that name exists
 * and may authenticate, that user is returned. Otherwise the code falls back to enabled LDAP
 * connectors marked for lazy loading: it authenticates the user through the LDAP catalog, imports
 * the user, and then finds the local user by its "Active Directory" external login. Most failures
 * come back as Error, NotFound or Abort results, but missing lazy connectors and unexpected
 * statuses throw.
 */
using Microsoft.AspNetCore.Identity;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions.UserAuth.Kerberos;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth.Kerberos.Interfaces;
using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;
using System.Security.Principal;
using ZaldeTec.Exceptions.UserConnector;

namespace ZaldeTec.UserAuth.AuthenticeStrategies.Implementations;

public sealed class NegotiateAuthenticateStrategy : INegotiateAuthenticateStrategy
{
    private readonly IKerberosTicketAuthenticator _authenticator;
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly ILdapUserCatalog _ldapUserCatalog;
    private readonly IUserConnectorService<LdapUserConnector> _userConnectorService;
    private readonly IImportGroupAndUsersService _importGroupAndUsersService;

    public string Ticket { private get; init; }

    /// <summary>
    /// Defaults to Kerberos, but an object initializer can override it.
    /// </summary>
    public AuthenticationType AuthenticationType { get; init; } = AuthenticationType.KrbAuth;

    public NegotiateAuthenticateStrategy(
        string ticket,
        IKerberosTicketAuthenticator authenticator,
        UserManager<ZaldeTecUser> userManager,
        ILdapUserCatalog ldapUserCatalog, 
        IUserConnectorService<LdapUserConnector> userConnectorService,
        IImportGroupAndUsersService importGroupAndUsersService)
    {
        ArgumentException.ThrowIfNullOrEmpty(ticket);

        Ticket = ticket.Trim();
        _authenticator = authenticator;
        _userManager = userManager;
        _ldapUserCatalog = ldapUserCatalog;
        _userConnectorService = userConnectorService;
        _importGroupAndUsersService = importGroupAndUsersService;
    }

    public async Task<IOperationResult<ZaldeTecUserIdentityDto>> GetAuthenticatedUserAsync(
        CancellationToken cToken = default)
    {
        System.Security.Claims.ClaimsIdentity? identity;
        // Any exception from the authenticator, including one raised by cancellation, becomes an
        // Error result that wraps the ticket.
        try
        {
            identity = await _authenticator.AuthenticeAsync(Ticket, cToken);
        }
        catch (Exception ex)
        {
            return OperationResult
                .Error<ZaldeTecUserIdentityDto>(new KerberosTicketException(Ticket, "An error occured while validate kerberos ticket", ex));
        }

        if (identity is null)
            return OperationResult
                .Error<ZaldeTecUserIdentityDto>(new KerberosTicketException(Ticket, "Can not get identity from kerberos ticket"));

        var claims = new System.Security.Claims.ClaimsPrincipal(identity);
        
        // This check also covers an identity the authenticator returned without marking it
        // authenticated.
        if (!(claims.Identity?.IsAuthenticated ?? false))
             return OperationResult
                .Error<ZaldeTecUserIdentityDto>(new KerberosTicketException(Ticket, "Error while get user data from ticket"));
        
        var findName = GetUserNameFromIdentity(claims.Identity!);

        var userData = await _userManager.FindByNameAsync(findName);
        
        // An existing local user short-circuits the method, so no LDAP connector is consulted for
        // it.
        if (userData is not null){
            var canAuthenticate = userData.CanAuthenticate();
            if(canAuthenticate.Status != StatusOperation.Success)
                return OperationResult
                    .Error<ZaldeTecUserIdentityDto>(canAuthenticate.Exception);

            return OperationResult
                .Success(new ZaldeTecUserIdentityDto(userData, AuthenticationType));
        }

        //Get ldap connectors
        var haveAnyConnector = await _userConnectorService.IsAnyConnectorEnabledAsync(cToken);
        // Having no enabled connector is reported as an Error result, whereas the
        // missing-lazy-connector cases below throw.
        if (!haveAnyConnector)
            return OperationResult
                .Error<ZaldeTecUserIdentityDto>(
                    new UserConnectorNotFoundEnabledException("Enabled connectors not found"));
        
        var ldapOperationResult = await _userConnectorService.GetActiveConnectorsAsync(cToken);
        LdapAuth? ldapAuth;
        // Only Success and NotFound are handled here; an Error or Abort status from
        // GetActiveConnectorsAsync falls to the default branch and throws
        // ArgumentOutOfRangeException.
        switch (ldapOperationResult.Status)
        {
            case StatusOperation.Success:                
                // Only connectors with UseLazyLoad take part; if the list is empty, the method
                // throws instead of returning a result.
                var connectors = ldapOperationResult.Result.Where(x => x.UseLazyLoad).ToList();
                if(!connectors.Any()) throw new UserConnectorNotFoundEnabledException("Enabled lazy connectors not found");
                var lazyAuthOperationResult = await _ldapUserCatalog.LazyAuthenticateKerberosUserAsync(
                        connectors, findName, cToken);
                switch (lazyAuthOperationResult.Status)
                {
                    case StatusOperation.Success:
                        ldapAuth = lazyAuthOperationResult.Result;
                        // The import's outcome is not inspected; whether the user can be returned
                        // is decided by the external-login lookup after the switch.
                        await _importGroupAndUsersService.ImportUsersAsync(
                            ldapAuth.UserData.ToArraySingleElement(), ldapAuth.ConnectorId, true, cToken);
                        break;
                    case StatusOperation.Error:
                        return OperationResult
                            .Error<ZaldeTecUserIdentityDto>(lazyAuthOperationResult.Exception);
                    case StatusOperation.NotFound:
                        // An unauthenticated placeholder lets the flow reach the shared NotFound
                        // return below instead of returning here.
                        ldapAuth = new LdapAuth(){Authenticated = false};
                        break;
                    case StatusOperation.Abort:
                        return OperationResult.Abort<ZaldeTecUserIdentityDto>();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                
                break;
            case StatusOperation.NotFound:
                throw new UserConnectorNotFoundEnabledException("Enabled lazy connectors not found");

            default:
                throw new ArgumentOutOfRangeException();
        }
        
        if (ldapAuth is null || !ldapAuth.Authenticated) return OperationResult.NotFound<ZaldeTecUserIdentityDto>();
        
        // Looks up the external login with provider name "Active Directory" and the ProviderKey
        // that the LDAP authentication produced; if no user has that login, the result is
        // NotFound.
        var findUser = await _userManager.FindByLoginAsync(
            "Active Directory",
            ldapAuth.ProviderKey);

        if (findUser is not null) return OperationResult.Success(new ZaldeTecUserIdentityDto(findUser,  AuthenticationType));
        
        return OperationResult.NotFound<ZaldeTecUserIdentityDto>();
    }

    private static string GetUserNameFromIdentity(IIdentity identity)
    {
        var name = identity.Name;
        if (!string.IsNullOrEmpty(name))
        {
            if (name.Contains('\\')) name = name.Split('\\').Last();
            if (name.Contains('@')) name = name.Split('@').First();
        }

        return name;
    }
}
