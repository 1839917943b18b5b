/*
 * Talks to LDAP and Active Directory servers through System.DirectoryServices.Protocols to check
 * passwords, find users at first sign-in and read groups and users for import. Each public
 * operation takes the same path: CreateConnection builds a configured LdapConnection, a switch on
 * BindType binds it with a password credential or GSSAPI, searches run through
 * ExecuteSearchRequest or ExecutePaginationSearchRequest, TLS is stopped and the connection
 * disposed. All attribute names come from the connector's GetEntryAttribute, so one code path
 * serves directories with different schemas. Lazy sign-in finds a user on a lazy-load connector
 * and imports the user and their groups through the import and audit services.
 */
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.ImportLdapGroupAndUsers;
using ZaldeTec.Services.ImportLdapGroupAndUsers.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth.Identity;

namespace ZaldeTec.UserAuth.Ldap;

/// <summary>
/// Ldap/AD provider
/// </summary>
public sealed class LdapProvider : ILdapProvider
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly ApplicationIdentityDatabaseContext _identityContext;
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly ILogger<LdapProvider> _logger;
    /// <summary>
    /// Source of connector settings: the connector linked to a user for AuthenticateAsync, and the
    /// list of active connectors for the lazy paths.
    /// </summary>
    private readonly IUserConnectorService<LdapUserConnectorDTO> _userConnectorService;
    /// <summary>
    /// The import and audit services are called only from ImportLazyUserAsync, which writes a
    /// lazily found user and their groups into the application and records the outcome.
    /// </summary>
    private readonly IImportGroupAndUsersService _importGroupAndUsersService;
    private readonly IAuditService _auditService;
    /// <summary>
    /// Supplies three switches read by the search methods: LazyImportExcludeGroups,
    /// LdapSearchSizeLimit and LdapMatchingRuleInChain.
    /// </summary>
    private readonly LdapSettings _ldapSettings;

    public LdapProvider(ZaldeTecDatabaseContext dbContext,
        ApplicationIdentityDatabaseContext identityContext,
        UserManager<ZaldeTecUser> userManager,
        ILogger<LdapProvider> logger,
        IUserConnectorService<LdapUserConnectorDTO> userConnectorService,
        IImportGroupAndUsersService importGroupAndUsersService,
        IAuditService auditService,
        IOptions<LdapSettings> ldapSettings,
        IUserFailedAccessHandler failedAccessHandler)
    {
        _dbContext = dbContext;
        _identityContext = identityContext;
        _userManager = userManager;
        _logger = logger;
        _userConnectorService = userConnectorService;
        _importGroupAndUsersService = importGroupAndUsersService;
        _auditService = auditService;
        // The settings object is taken from the options once here and kept for the life of this
        // instance.
        _ldapSettings = ldapSettings.Value;
    }

    #region Constants

    /// <summary>
    /// group entry type
    /// </summary>
    private const string CONST_TYPE_ENTRY_GROUP = "group";

    /// <summary>
    /// user entry type
    /// </summary>
    private const string CONST_TYPE_ENTRY_USER = "user";

    /// <summary>
    /// person entry type
    /// </summary>
    private const string CONST_TYPE_ENTRY_PERSON = "person";

    /// <summary>
    /// Fallback filter for the allowed-group set when a connector's UserGroupQuery is blank: it
    /// matches every group object that has any cn value. Used by GetFilteredUserGroups and by the
    /// lazy branch of CheckConnectionAsync.
    /// </summary>
    private const string DEFAULT_USER_GROUP_QUERY = "(&(objectCategory=group)(cn=*))";

    #endregion

    #region Private Methods

    /// <summary>
    /// Synchronously checks if search response of active directory group or user.
    /// </summary>
    /// <param name="entry">
    /// Search results entry from active directory server.
    /// </param>
    /// <param name="setting">
    /// Active directory user connect settings.
    /// </param>
    /// <param name="type">
    /// Result type of entry.
    /// </param>
    /// <returns>
    /// Returns true, if entry is group result, otherwise false.
    /// </returns>
    private static bool IsTypeResultEntry(SearchResultEntry entry, LdapUserConnectorDTO setting,
        TypeLdapSearchResultEntry type)
    {
        // The objectClass attribute is found by comparing lower-cased names with the literal
        // objectclass, not with the connector's configured ObjectClass attribute. The key found
        // keeps the server's own casing, so the indexer below can use it as is.
        var objectClassAttributeKeyword = entry.Attributes.AttributeNames.Cast<string>()
            .FirstOrDefault(x => x.ToLower().Equals("objectclass"));

        // An entry with no objectClass cannot be typed, so it counts as neither a group nor a
        // user.
        if (string.IsNullOrEmpty(objectClassAttributeKeyword))
        {
            return false;
        }

        // The class values to match are the connector's configured Person and Group keywords. For
        // example, with Person set to person, an entry whose objectClass values are top, person,
        // organizationalPerson and user counts as a User.
        var typeUserKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Person);
        var typeGroupKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Group);

        List<string> stringTypes;
        try
        {
            stringTypes = entry.Attributes[objectClassAttributeKeyword].GetValues(typeof(string))
                .Cast<string>()
                .ToList();
        }
        catch (Exception)
        {
            // Any failure while reading the values as strings is turned into a non-match and is
            // not passed on to the caller.
            return false;
        }

        // Values are compared ignoring case under the current culture. Any other enum value,
        // including the default zero, gives false.
        return type switch
        {
            TypeLdapSearchResultEntry.Group => stringTypes.Any(x =>
                string.Equals(x, typeGroupKeyword, StringComparison.CurrentCultureIgnoreCase)),
            TypeLdapSearchResultEntry.User => stringTypes.Any(x =>
                string.Equals(x, typeUserKeyword, StringComparison.CurrentCultureIgnoreCase)),
            _ => false
        };
    }

    /// <summary>
    /// Gets user name from Distinguished name.
    /// Example: CN=User Name,OU=Main,DC=test,DC=ru returns User Name.
    /// </summary>
    /// <param name="distinguishedName">
    /// Distinguished name.
    /// </param>
    /// <returns>
    /// User name.
    /// </returns>
    private static string GetUserNameFromDistinguishedName(string distinguishedName)
    {
        // Only an upper-case CN= is recognised, and the value is cut from index 3, so the input is
        // expected to start with it. For CN=User Name,OU=Main the first comma is at index 12, so
        // Substring(3, 9) gives User Name. With no comma, as in CN=Admin, the rest of the string
        // is returned: Admin.
        if (distinguishedName.Contains("CN="))
        {
            var arrSlice = distinguishedName.IndexOf(',');
            return arrSlice != -1 ? distinguishedName.Substring(3, arrSlice - 3) : distinguishedName[3..];
        }

        // Plain names such as jdoe, and lower-case cn= strings, are returned unchanged.
        return distinguishedName;
    }

    /// <summary>
    /// Turns a stored account name or DN into the user name for a password bind, depending on the
    /// connector type and platform. Both password credentials built in this class pass through
    /// here.
    /// </summary>
    private static string FormatLoginCredential([NotNull] LdapUserConnectorDTO connectSetting, [NotNull] string userDn)
    {
        var logonCredential = userDn;

        // The domain structure is used only in the plain LDAP branch below.
        var dns = LdapHelper.GetDomainDnStruct(connectSetting.Domain);
        if (connectSetting.IsActiveDirectory)
        {
            if (!OperatingSystem.IsWindows())
            {
                logonCredential =
                    string.IsNullOrEmpty(connectSetting.Domain)
                        ? GetUserNameFromDistinguishedName(userDn)
                        : userDn.Contains("@" + connectSetting.Domain)
                            ? GetUserNameFromDistinguishedName(userDn)
                            : connectSetting.Domain + "\\" + GetUserNameFromDistinguishedName(userDn);
            }
            else
            {
                // This branch runs only on Windows, so the first condition of the expression is
                // true. The result is always the CN part, or the whole value when it has no CN=,
                // with no domain prefix.
                logonCredential =
                    OperatingSystem.IsWindows()
                        ? GetUserNameFromDistinguishedName(userDn)
                        : string.IsNullOrEmpty(connectSetting.Domain)
                            ? GetUserNameFromDistinguishedName(userDn)
                            : userDn.Contains("@" + connectSetting.Domain)
                                ? GetUserNameFromDistinguishedName(userDn)
                                : connectSetting.Domain + "\\" + GetUserNameFromDistinguishedName(userDn);
            }
        }
        else // ldap
        {
            // For plain LDAP the value is compared, upper-cased, with the domain's DC string. If
            // it does not already contain that string, FormatForLdap builds the bind name from it;
            // otherwise the value is used as given.
            logonCredential =
                !userDn.ToUpper().Contains(dns.ToDcString().ToUpper())
                    ? dns.FormatForLdap(userDn)
                    : logonCredential;
        }

        return logonCredential;
    }

    private static System.Net.NetworkCredential CreateCredential(LdapUserConnectorDTO connectSetting,
        string distinguishedName, string userPassword, CancellationToken cToken = default)
    {
        // An empty or null end-user password is refused before any network call. In the LDAP
        // standard, a simple bind with a name and an empty password is an unauthenticated bind,
        // which a server may report as successful.
        if (string.IsNullOrEmpty(userPassword))
        {
            throw new ArgumentException("Password must not be empty for a simple bind.", nameof(userPassword));
        }

        return new System.Net.NetworkCredential(FormatLoginCredential(connectSetting, distinguishedName), userPassword);
    }

    private static System.Net.NetworkCredential CreateCredential(LdapUserConnectorDTO connectSetting,
        CancellationToken cToken = default)
    {
        // Builds the credential for the connector's own service account from its User and
        // Password. Every bind in this class uses it, except the two end-user password checks.
        return new System.Net.NetworkCredential(FormatLoginCredential(connectSetting, connectSetting.User),
            connectSetting.Password);
    }

    private static AuthType GetTypeBySetting(LdapUserConnectorDTO setting)
    {
        // GSSAPI maps to Kerberos on any platform. An AD connector on Windows uses Negotiate; all
        // other cases, including AD off Windows, use Basic. The Basic case matches the non-Windows
        // AD branch of FormatLoginCredential, which builds a DOMAIN\name login.
        if (setting.BindType == LdapAuthTypeEnum.GSSAPI) return AuthType.Kerberos;

        return OperatingSystem.IsWindows() && setting.IsActiveDirectory ? AuthType.Negotiate : AuthType.Basic;
    }

    /// <summary>
    /// Creates connection to active directory server.
    /// </summary>
    /// <param name="connectSetting">
    /// Settings for user connector.
    /// </param>
    /// <param name="cToken">
    /// Cancellation token.
    /// </param>
    /// <returns>
    /// Returns LdapConnection.
    /// </returns>
    /// <exception cref="OperationCanceledException">
    /// Catches cancel request.
    /// </exception>
    private static LdapConnection CreateConnection(LdapUserConnectorDTO connectSetting,
        CancellationToken cToken = default)
    {
        var ldapDirectoryIdentifier = new LdapDirectoryIdentifier(connectSetting.Server, connectSetting.Port);
        // Cancellation is checked only before and after setup. The token is not passed to the Bind
        // calls that callers make later on this connection.
        cToken.CheckCancellationRequest();

        var connection = new LdapConnection(ldapDirectoryIdentifier)
        {
            AuthType = GetTypeBySetting(connectSetting)
        };
        // Timeout is a whole number of seconds from the connector; for example, 30 sets a
        // 30-second request limit.
        connection.Timeout = TimeSpan.FromSeconds(connectSetting.Timeout);
        connection.SessionOptions.SecureSocketLayer = connectSetting.IsSsl;
        connection.SessionOptions.ProtocolVersion = connectSetting.ProtocolVersion;
        // Referrals are never followed, so only the configured server answers. Results the server
        // refers elsewhere are not fetched.
        connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
        if (connectSetting.IsSsl || connectSetting.IsTls)
        {
            // A custom certificate check is installed only for SSL on Windows. It accepts the
            // server certificate when X509Certificate2.Verify succeeds, which builds a chain under
            // the machine's default policy. In all other cases the platform's own handling
            // applies.
            if (OperatingSystem.IsWindows() && connectSetting.IsSsl)
            {
                connection.SessionOptions.VerifyServerCertificate =
                    (_, certificate) => new X509Certificate2(certificate).Verify();
            }

            if (connectSetting.IsTls)
            {
                // StartTLS is requested here, before any bind, so credentials later travel over
                // the upgraded channel. On their success paths, callers undo it with
                // StopTransportLayerSecurity before the connection is disposed.
                connection.SessionOptions.StartTransportLayerSecurity(null);
            }
        }

        cToken.CheckCancellationRequest();

        return connection;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Passed straight through to the connector service.
    /// </summary>
    public Task<bool> IsAnyConnectorEnabledAsync(CancellationToken cToken = default)
        => _userConnectorService.IsAnyConnectorEnabledAsync(cToken);

    public async Task<bool> IsAnyLazyConnectorEnabledAsync(CancellationToken cToken = default)
    {
        // True only when the connector query succeeded and at least one active connector has
        // UseLazyLoad set. Any other status reads as false, not as an error.
        var connectors = await _userConnectorService.GetActiveConnectorsAsync(cToken);
        return connectors.Status == StatusOperation.Success && connectors.Result.Any(x => x.UseLazyLoad);
    }

    /// <summary>
    /// Authenticates an user by provided user name and password.
    /// </summary>
    /// <param name="userName">
    /// User name to authenticate.
    /// </param>
    /// <param name="password">
    /// Password to authenticate.
    /// </param>
    /// <param name="cToken">
    /// Cancellation token.
    /// </param>
    /// <returns>
    /// Operation result with provider key either found user or not.
    /// </returns>
    public async Task<IOperationResult<LdapAuth>> AuthenticateAsync([NotNull] string userName,
        [NotNull] string password,
        CancellationToken cToken = default)
    {
        // The result starts unauthenticated. What it carries on success comes from SetProviderKey
        // below, after the bind and the search.
        var result = new LdapAuth
        {
            Authenticated = false
        };

        ZaldeTecUser? user;
        try
        {
            // The user must already exist in the local identity store. This path never creates
            // users, unlike the lazy paths.
            user = await _userManager.FindByNameAsync(userName);
        }
        catch (Exception ex)
        {
            // A lookup that throws is logged like a missing user but is returned as Error,
            // carrying the exception.
            _logger.LogError("LDAP Auth attempt failed. Not found user for authenticate. Username: {UserName}",
                userName);
            return OperationResult.Error<LdapAuth>(ex);
        }

        if (user == null)
        {
            _logger.LogError("LDAP Auth attempt failed. Not found user for authenticate. Username: {UserName}",
                userName);
            return OperationResult.NotFound<LdapAuth>();
        }
        
        // The local account state is checked before any directory traffic. A non-success outcome
        // is returned as Error with its exception.
        var canAuthenticateResult = user.CanAuthenticate();
        if(canAuthenticateResult.Status != StatusOperation.Success)
        {
            return OperationResult.Error<LdapAuth>(canAuthenticateResult.Exception);
        }

        // The connector is the one linked to this user's id, so each user is checked against a
        // single directory.
        var useUserConnectorResult =
            await _userConnectorService.GetUserConnectorByUserIdAsync(user?.Id, cToken);

        LdapUserConnectorDTO? connectSetting;
        
        // Each lookup status maps to the same status of the result. An unknown status throws
        // instead of returning.
        switch (useUserConnectorResult.Status)
        {
            case StatusOperation.Success:
                connectSetting = useUserConnectorResult.Result;
                break;
            case StatusOperation.Error:
                _logger.LogError("LDAP Auth attempt failed. Not found user connector for authenticate. Username: {UserName}", userName);
                return OperationResult.Error<LdapAuth>(useUserConnectorResult.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound<LdapAuth>();
            case StatusOperation.Abort:
                return OperationResult.Abort<LdapAuth>();
            default:
                throw new ArgumentOutOfRangeException();
        }
        
        // Attribute names come from the connector configuration, so the filter below works against
        // directories that name these attributes differently.
        var accountNameAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var objectClassAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var personAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.Person);

        LdapConnection? connection = null;

        try
        {
            connection = CreateConnection(connectSetting, cToken);
            // The account name comes from the local user's stored claims, not from the name typed
            // at sign-in.
            var userClaimsHelper = new UserClaimsHelper(_userManager, user);
            var userNameClaim = await userClaimsHelper.GetActiveDirectorySAmAccountNameClaim();
            
            var searchBase = connectSetting.SearchBase;
            // Both values are escaped before they go into the filter. With ObjectClass set to
            // objectClass, Person to person and AccountName to sAMAccountName, the claim jdoe
            // gives (&(objectClass=person)(sAMAccountName=jdoe)).
            var filter =
                $"(&({objectClassAttribute}={LdapHelper.EscapeLdapString(personAttribute)})({accountNameAttribute}={LdapHelper.EscapeLdapString(userNameClaim)}))";
            
            // AD connectors bind with the stored account name, which FormatLoginCredential turns
            // into a login name. Other directories bind with the user's stored distinguished-name
            // claim.
            var distinguishedName = connectSetting.IsActiveDirectory
                ? userNameClaim
                : await userClaimsHelper.GetActiveDirectoryDistinguishedNameClaim();

            try
            {
                // The simple bind with the user's own password is the password check. If it fails,
                // Error is returned before any search. A GSSAPI bind uses the current process's
                // Kerberos identity and ignores the password.
                switch (connectSetting.BindType)
                {
                    case LdapAuthTypeEnum.Simple:
                        connection.Bind(CreateCredential(connectSetting, distinguishedName, password, cToken));
                        break;
                    case LdapAuthTypeEnum.GSSAPI:
                        connection.Bind();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (LdapException ex)
            {
                // LDAP errors are logged with the server's error code. Both catch blocks return
                // Error straight away, and the finally below still disposes the connection.
                _logger.LogError(ex,
                    "An error occurred when binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                    distinguishedName, ex.ErrorCode, ex.Message);
                return OperationResult.Error<LdapAuth>(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "An error occurred when binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}",
                    distinguishedName, ex.Message);
                return OperationResult.Error<LdapAuth>(ex);
            }
            
            // The search runs on the connection bound as the user, so it sees only what that
            // account may read. The entry found supplies the provider key through the configured
            // object SID attribute.
            var searchResponse = connection.ExecuteSearchRequest(searchBase, filter, _logger);

            result.SetProviderKey(searchResponse, objectSidAttribute);

            // TLS is stopped only on this success path. On failures the finally block disposes the
            // connection directly.
            if (connectSetting.IsTls) connection.SessionOptions.StopTransportLayerSecurity();
        }
        catch (LdapException exLdap)
        {
            // Errors from connection setup, the claim reads and the search end up here or in the
            // general catch below.
            _logger.LogError(exLdap,
                "An error occurred when connecting to a ldap catalog. Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                exLdap.ErrorCode, exLdap.ServerErrorMessage);

            return OperationResult.Error<LdapAuth>(exLdap);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LDAP Auth attempt failed. Username: {UserName}", userName);
            return OperationResult.Error<LdapAuth>(ex);
        }
        finally
        {
            connection?.Dispose();
        }

        return OperationResult.Success(result);
    }
    
    /// <summary>
    /// Signs in a user who may not exist locally. It tries each lazy-load connector in turn, binds
    /// with the given password, finds the user there and imports them. The first connector that
    /// gives a result ends the loop. Any error on any connector returns at once, without trying the
    /// remaining connectors.
    /// </summary>
    public async Task<IOperationResult<LdapAuth>> LazyAuthenticateAsync(string userName, string password,
        CancellationToken cToken = default)
    {
        // Stays null until a connector finds the user. If it is still null after the loop, the
        // method returns NotFound.
        LdapAuth? result = null;
        
        var activeLazyConnectorsResult = await _userConnectorService.GetActiveConnectorsAsync(cToken);
        IEnumerable<LdapUserConnectorDTO> lazyConnectors;
        
        // Missing lazy connectors are reported by throwing, not through the result. Any status
        // other than Success or NotFound, such as Error, throws ArgumentOutOfRangeException
        // outside the try blocks, so the caller receives the exception.
        switch (activeLazyConnectorsResult.Status)
        {
            case StatusOperation.Success:
                lazyConnectors = activeLazyConnectorsResult.Result.Where(x => x.UseLazyLoad).ToList();
                if(!lazyConnectors.Any())
                    throw new UserConnectorNotFoundEnabledException("Not active lazy loading");
                break;
            case StatusOperation.NotFound:
                throw new UserConnectorNotFoundEnabledException("Not active lazy loading");
            default:
                throw new ArgumentOutOfRangeException();
        }

        foreach (var lazyConnector in lazyConnectors.ToList())
        {
            LdapConnection? connection = null;
            try
            {
                // One connection is opened per connector, before the user's DN is known. The outer
                // finally disposes it on every exit from the iteration, including continue and
                // return.
                connection = CreateConnection(lazyConnector, cToken);
                var userDnClaim = string.Empty;
                // AD connectors bind with the typed name, which FormatLoginCredential reshapes.
                // Other directories need the user's DN looked up first.
                if (lazyConnector.IsActiveDirectory)
                {
                    userDnClaim = userName;
                }
                else
                {
                    // supports linux
                    var userDnResult =
                        GetUserDnByAccountNameAsync(lazyConnector, userName, cToken);
                    // GetUserDnByAccountNameAsync opens and binds its own service-account
                    // connection to search for the DN. A miss moves on to the next connector; an
                    // error ends the whole sign-in.
                    switch (userDnResult.Status)
                    {
                        case StatusOperation.Success:
                            userDnClaim = userDnResult.Result;
                            break;
                        case StatusOperation.Error:
                            return OperationResult.Error<LdapAuth>(userDnResult.Exception);
                        case StatusOperation.NotFound:
                            _logger.LogInformation("User {UserName} not found in {ConnectorName} lazy connector", userName, lazyConnector.Connector.Name);
                            // continue still runs the outer finally, so this connector's
                            // connection is disposed before the next one is tried.
                            continue;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

                try
                {
                    try
                    {
                        // Binding as the user with the typed password verifies the credentials.
                        // The group and user searches that follow also run with this user's
                        // rights.
                        switch (lazyConnector.BindType)
                        {
                            case LdapAuthTypeEnum.Simple:
                                connection.Bind(CreateCredential(lazyConnector, userDnClaim, password, cToken));
                                break;
                            case LdapAuthTypeEnum.GSSAPI:
                                connection.Bind();
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    catch (LdapException ex)
                    {
                        _logger.LogError(ex,
                            "An error occurred when binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                            lazyConnector.User, ex.ErrorCode, ex.Message);
                        return OperationResult.Error<LdapAuth>(ex);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "An error occurred when binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}",
                            lazyConnector.User, ex.Message);
                        return OperationResult.Error<LdapAuth>(ex);
                    }

                    // With LazyImportExcludeGroups set, no groups are read, so
                    // GetStringUserFiltersFromGroups falls back to the connector's base Query as
                    // the only filter. Otherwise all group trees are read, and each group gives
                    // its own user filter.
                    var groups = _ldapSettings.LazyImportExcludeGroups
                        ? []
                        : GetLdapGroupEntries(connection, lazyConnector, cToken: cToken).ToList();
                    
                    // Returns null when no filter finds a user entry. When one is found and marked
                    // authenticated, the user has already been imported within this call.
                    result = await GetLdapAuthLazyUserOrDefault(connection, lazyConnector, groups, userName,
                        cToken: cToken);

                    // The first connector that returns a result stops the search, even when that
                    // result is not authenticated.
                    if (result != null)
                        break;
                }
                finally
                {
                    // This finally stops TLS on both the normal path and the early returns from
                    // the bind catches. The outer finally then disposes the connection.
                    if (lazyConnector.IsTls)
                        connection.SessionOptions.StopTransportLayerSecurity();
                }
            }
            catch (LdapException ex)
            {
                _logger.LogError(ex,
                    "An error occurred when connecting to a ldap catalog. Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                    ex.ErrorCode,
                    ex.ServerErrorMessage);
                return OperationResult.Error<LdapAuth>(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LDAP Auth attempt failed with. Username: {UserName}", userName);
                return OperationResult.Error<LdapAuth>(ex);
            }
            finally
            {
                connection?.Dispose();
            }
        }

        // A null result after trying every lazy connector means no directory knew the user.
        return result == null ? OperationResult.NotFound<LdapAuth>() : OperationResult.Success(result);
    }
    
    /// <summary>
    /// Finds and imports a user by name alone, checking no password. Each connector binds with its
    /// service account or GSSAPI; otherwise the loop follows the same steps as
    /// LazyAuthenticateAsync.
    /// </summary>
    public async Task<IOperationResult<LdapAuth>> LazyAuthenticateKerberosUserAsync(string userName, CancellationToken cToken = default)
    {
        var result = new LdapAuth
        {
            Authenticated = false
        };

        var activeLazyConnectorsResult = await _userConnectorService.GetActiveConnectorsAsync(cToken);
        IEnumerable<LdapUserConnectorDTO> lazyConnectors;
        
        switch (activeLazyConnectorsResult.Status)
        {
            case StatusOperation.Success:
                lazyConnectors = activeLazyConnectorsResult.Result.Where(x => x.UseLazyLoad).ToList();
                if(!lazyConnectors.Any())
                    throw new UserConnectorNotFoundEnabledException("Enabled lazy connectors not found");
                break;
            case StatusOperation.NotFound:
                throw new UserConnectorNotFoundEnabledException("Enabled lazy connectors not found");
            default:
                throw new ArgumentOutOfRangeException();
        }

        foreach (var lazyConnector in lazyConnectors.ToList())
        {
            LdapConnection? connection = null;
            try
            {
                connection = CreateConnection(lazyConnector, cToken);
                try
                {
                    try
                    {
                        switch (lazyConnector.BindType)
                        {
                            case LdapAuthTypeEnum.Simple:
                                // Binds as the connector's service account. The requested user's
                                // identity plays no part in the bind.
                                connection.Bind(CreateCredential(lazyConnector, cToken));
                                break;
                            case LdapAuthTypeEnum.GSSAPI:
                                connection.Bind();
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    catch (LdapException ex)
                    {
                        _logger.LogError(ex,
                            "An error occurred when binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                            lazyConnector.User, ex.ErrorCode, ex.Message);
                        return OperationResult.Error<LdapAuth>(ex);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "An error occurred when binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}",
                            lazyConnector.User, ex.Message);
                        return OperationResult.Error<LdapAuth>(ex);
                    }

                    var groups = _ldapSettings.LazyImportExcludeGroups
                        ? []
                        : GetLdapGroupEntries(connection, lazyConnector, cToken: cToken).ToList();
                    
                    // The initial unauthenticated object is overwritten here on any iteration that
                    // does not return early.
                    result = await GetLdapAuthLazyUserOrDefault(connection, lazyConnector, groups, userName,
                        cToken: cToken);

                    if (result != null)
                        break;
                }
                finally
                {
                    if (lazyConnector.IsTls)
                        connection.SessionOptions.StopTransportLayerSecurity();
                }
            }
            catch (LdapException ex)
            {
                _logger.LogError(ex,
                    "An error occurred when connecting to a ldap catalog. Username: {UserName} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                    userName,
                    ex.ErrorCode,
                    ex.ServerErrorMessage);
                return OperationResult.Error<LdapAuth>(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LDAP Auth attempt failed with. Username: {UserName}", userName);
                return OperationResult.Error<LdapAuth>(ex);
            }
            finally
            {
                connection?.Dispose();
            }
        }

        // The loop either returns early or assigns result on every iteration it completes, so the
        // value wrapped here is always the last connector's answer. Success wraps null when no
        // connector found the user.
        return OperationResult.Success(result);
    }

    /// <summary>
    /// Writes one directory user into the application through the import service and then audits
    /// the outcome. Unless groups are excluded, it also imports the allowed groups the user belongs
    /// to. Groups are imported before the user, and the user's Groups list carries their names.
    /// </summary>
    private async Task ImportLazyUserAsync(LdapConnection connection, LdapUserConnectorDTO connectSetting,
        SearchResultEntry userEntry, string userName, bool isAuth, CancellationToken cToken = default)
    {
        // Stays empty when groups are excluded; in that case the group audit below is skipped too.
        var importedGroups =
            new Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<DTOs.UserGroupDTOs.UserGroupDto>)>();

        var importAdUser = GetUserDataFromEntry(userEntry, connectSetting);

        // Distinguished names of the groups matched by the connector's UserGroupQuery, or of every
        // group when the query is blank. Memberships are limited to this set.
        var allowedGroups = GetFilteredUserGroups(connection, connectSetting, _logger, cToken);

        if (!_ldapSettings.LazyImportExcludeGroups)
        {
            var groups = GetLdapGroupsFromMemberOf(connection, connectSetting, userEntry, allowedGroups, cToken).ToList();
            // Group names come from the directory's configured Name attribute.
            importAdUser.Groups = groups.Select(x => x.Name);
            importedGroups =
                await _importGroupAndUsersService.ImportGroupsAsync(groups, connectSetting.Connector.Id, cToken);
        }

        // A single-element array is imported under the connector id. The result maps each input to
        // a pair whose second item holds the import status.
        var importedUser =
            await _importGroupAndUsersService.ImportUsersAsync(
                new[] { importAdUser }, connectSetting.Connector.Id, isAuth, cToken);

        // Fails when no entry succeeded. An empty result also counts as failure, because All over
        // an empty sequence is true.
        if (importedUser.All(x => x.Value.Item2.Status != StatusOperation.Success))
        {
            throw new Exception("Failed to import user information when lazy loading from connectors");
        }

        // Group results are audited before user results, the same order in which they were
        // imported.
        var auditImport = new ImportAuditHelper(_auditService);
        
        if (!_ldapSettings.LazyImportExcludeGroups)
        {
            await auditImport.AuditImportGroupResult(importedGroups);
        }
        
        await auditImport.AuditImportUsersResult(importedUser);
    }

    private IEnumerable<ActiveDirectoryGroupData> GetLdapGroupsFromMemberOf(LdapConnection connection,
        LdapUserConnectorDTO connectSetting, SearchResultEntry userEntry, HashSet<string> allowedGroups, CancellationToken cToken = default)
    {
        // Resolves the user's memberships into group records. It reads the membership attribute,
        // then searches for each DN listed there.
        var objectSidAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var memberOfAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var nameAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.Name);

        List<string> memberOfValues = [];

        // A user with no membership attribute ends with no groups.
        if (userEntry.Attributes.Contains(memberOfAttribute))
        {
            memberOfValues = userEntry.Attributes[memberOfAttribute].GetValues(typeof(string))
                .Cast<string>()
                .ToList();
        }

        // An empty allowed set means no restriction. Otherwise only DNs also present in the
        // allowed set remain. Intersect is called without a comparer, so this match is exact and
        // case-sensitive.
        if (!allowedGroups.IsNullOrEmpty())
        {
            memberOfValues = memberOfValues.Intersect(allowedGroups).ToList();
        }
        
        if (!memberOfValues.Any()) return [];
        
        List<ActiveDirectoryGroupData> groups = [];

        foreach (var group in memberOfValues)
        {
            // Each DN costs one search under the connector's SearchBase. The variable named
            // searchBase holds a distinguishedName equality filter, not a base.
            var searchBase = $"distinguishedName={LdapHelper.EscapeLdapString(group)}";
            var result = connection.ExecuteSearchRequest(connectSetting.SearchBase, searchBase, _logger);

            foreach (SearchResultEntry resultEntry in result.Entries)
            {
                // Only entries whose objectClass matches the Group keyword are kept. Each group
                // found is recorded flat, with no parent name.
                if (IsTypeResultEntry(resultEntry, connectSetting, TypeLdapSearchResultEntry.Group))
                {
                    var groupDn = resultEntry.DistinguishedName;
                    var groupName = resultEntry.Attributes.GetValue<string>(nameAttribute);
                    var sidGroup = LdapHelper.GetSidFromAttributeEntry(resultEntry.Attributes.GetValue(objectSidAttribute));

                    groups.Add(new ActiveDirectoryGroupData
                    {
                        Name = groupName,
                        DistinguishedName = groupDn,
                        Sid = sidGroup,
                        ParentGroupName = null
                    });
                }
            }
        }

        return groups;
    }
    
    private IEnumerable<ActiveDirectoryGroupData> GetLdapGroupsWithCacheFromMemberOf(LdapConnection connection,
        LdapUserConnectorDTO connectSetting, SearchResultEntry userEntry, List<ActiveDirectoryGroupData> groups,
        HashSet<string> allowedGroups)
    {
        // Does the same resolution as GetLdapGroupsFromMemberOf, but first checks a list of groups
        // already resolved for earlier users, and uses only the first entry of a search. Groups
        // taken from that list are returned again, so the caller's list collects repeats, which it
        // later removes by DN.
        var objectSidAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var memberOfAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var nameAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.Name);

        List<string> memberOfValues = [];

        if (userEntry.Attributes.Contains(memberOfAttribute))
        {
            memberOfValues = userEntry.Attributes[memberOfAttribute].GetValues(typeof(string))
                .Cast<string>()
                .ToList();
        }
        
        if (!allowedGroups.IsNullOrEmpty())
        {
            memberOfValues = memberOfValues.Intersect(allowedGroups).ToList();
        }
        
        if (!memberOfValues.Any()) return [];

        List<ActiveDirectoryGroupData> result = [];

        foreach (string group in memberOfValues)
        {
            // The list is searched by exact DN string. A miss costs one directory search.
            var ldapGroupData = groups.FirstOrDefault(x => x.DistinguishedName == group);
            if (ldapGroupData == null)
            {
                var groupFilter = $"distinguishedName={LdapHelper.EscapeLdapString(group)}";
                var resultGroupsFromBase =
                    connection.ExecuteSearchRequest(connectSetting.SearchBase, groupFilter, _logger);
                // A DN that finds nothing, or whose first entry is not a group, is left out for
                // this user.
                if (resultGroupsFromBase.Entries.Count == 0 ||
                    !IsTypeResultEntry(resultGroupsFromBase.Entries[0], connectSetting,
                        TypeLdapSearchResultEntry.Group))
                {
                    continue;
                }

                var groupEntry = resultGroupsFromBase.Entries[0];
                    
                string groupDn = groupEntry.DistinguishedName;
                string groupName = groupEntry.Attributes.GetValue<string>(nameAttribute);
                string sidGroup = LdapHelper.GetSidFromAttributeEntry(groupEntry.Attributes.GetValue(objectSidAttribute));

                ldapGroupData = new ActiveDirectoryGroupData
                {
                    Name = groupName,
                    DistinguishedName = groupDn,
                    Sid = sidGroup,
                    ParentGroupName = null
                };
            }
                
            result.Add(ldapGroupData);
        }

        return result;
    }

    /// <summary>
    /// Maps one user entry to import data. Name and SAmAccountName both come from the account-name
    /// attribute; DisplayName and Email stay null when their attributes are missing.
    /// </summary>
    private ActiveDirectoryUserData GetUserDataFromEntry(SearchResultEntry userEntry, LdapUserConnectorDTO connectSetting)
    {
        var objectSidAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var mailAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.Mail);
        var accountNameAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var nameAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.DisplayName);
        
        // Entries whose objectClass does not match the Person keyword throw, which ends the lazy
        // import with an error.
        if (!IsTypeResultEntry(userEntry, connectSetting, TypeLdapSearchResultEntry.User))
        {
            throw new Exception($"Entry type is not {objectSidAttribute} object class");
        }

        var userName = userEntry.Attributes.GetValue<string>(accountNameAttribute);
        string? email = null;
        string? displayName = null;

        // Presence is tested with the lower-cased attribute name, and the value is then read with
        // the configured name.
        if (userEntry.Attributes.Contains(mailAttribute.ToLower()))
        {
            email = userEntry.Attributes.GetValue<string>(mailAttribute);
        }

        if (userEntry.Attributes.Contains(nameAttribute.ToLower()))
        {
            displayName = userEntry.Attributes.GetValue<string>(nameAttribute);
        }

        // The SID is read through the configured object SID attribute by the GetUserSid extension.
        var sidUser = userEntry.Attributes.GetUserSid(objectSidAttribute);

        return new ActiveDirectoryUserData
        {
            Name = userName,
            DisplayName = displayName,
            Email = email,
            Sid = sidUser,
            DistinguishedName = userEntry.DistinguishedName,
            SAmAccountName = userName,
        };
    }

    /// <summary>
    /// Find user name in Active directory server and gets distinguished name.
    /// </summary>
    /// <param name="connectSetting">
    /// Active directory user connect settings.
    /// </param>
    /// <param name="userName">
    /// Search user name.
    /// </param>
    /// <param name="cToken">
    /// Cancellation token.
    /// </param>
    /// <returns>
    /// Returns user distinguished name, if search result was successfully, otherwise errors with exception.
    /// </returns>
    private OperationResult<string> GetUserDnByAccountNameAsync(LdapUserConnectorDTO connectSetting, string userName,
        CancellationToken cToken = default)
    {
        // Runs synchronously on its own service-account connection, which the using declaration
        // disposes on every exit. Only the first matching entry's DN is returned, so a name that
        // matches several entries gives whichever one the server lists first.
        try
        {
            using var connection = CreateConnection(connectSetting, cToken);

            try
            {
                switch (connectSetting.BindType)
                {
                    case LdapAuthTypeEnum.Simple:
                        connection.Bind(CreateCredential(connectSetting, cToken));
                        break;
                    case LdapAuthTypeEnum.GSSAPI:
                        connection.Bind();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (LdapException ex)
            {
                _logger.LogError(ex,
                    "An error occurred when binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                    connectSetting.User, ex.ErrorCode, ex.Message);
                return OperationResult.Error<string>(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "An error occurred when binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}",
                    connectSetting.User, ex.Message);
                return OperationResult.Error<string>(ex);
            }

            var searchBaseClaim = connectSetting.SearchBase;
            var userNameAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
            var objectClassAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
            var personAttribute = connectSetting.GetEntryAttribute(EntryAttributeKeyType.Person);

            // The filter has the same shape as the one in AuthenticateAsync, but it uses the typed
            // name, because the user may not exist locally yet.
            var filter =
                $"(&({objectClassAttribute}={LdapHelper.EscapeLdapString(personAttribute)})({userNameAttribute}={LdapHelper.EscapeLdapString(userName)}))";

            var searchResponse = connection.ExecuteSearchRequest(searchBaseClaim, filter, _logger);
            
            // On a hit, the DN is returned at once. The StopTransportLayerSecurity call below runs
            // only on a miss.
            if (searchResponse.Entries.Count > 0) 
                return searchResponse.Entries[0].DistinguishedName;

            if (connectSetting.IsTls) connection.SessionOptions.StopTransportLayerSecurity();

            return OperationResult.NotFound<string>();
        }
        catch (LdapException exLdap)
        {
            _logger.LogError(exLdap,
                "An error occurred when connecting to a ldap catalog from user: {EUserName}. Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                connectSetting.User, exLdap.ErrorCode, exLdap.ServerErrorMessage);

            return OperationResult.Error<string>(exLdap);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LDAP Auth attempt failed. Username: {UserName}", connectSetting.User);
            return OperationResult.Error<string>(ex);
        }
    }

    /// <summary>
    /// Reads group trees: first the top-level groups, then for each one the groups beneath it,
    /// recording each nested group's parent by name. The list holds each top group with a null
    /// parent, followed by the nested groups found under it.
    /// </summary>
    private IEnumerable<ActiveDirectoryGroupData> GetLdapGroupEntries(DirectoryConnection connection,
        LdapUserConnectorDTO setting, int pageSize = 100, int? pageCount = null, CancellationToken cToken = default)
    {
        var groups = new List<ActiveDirectoryGroupData>();

        var objectSidAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var groupMembershipAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var nameAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.Name);
        var objectClassAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var groupValue = setting.GetEntryAttribute(EntryAttributeKeyType.Group);
        var searchBase = setting.SearchBase;
        // A non-empty connector Query replaces the default. The default asks for group entries
        // that have no membership attribute at all, meaning groups not inside another group. With
        // Group set to group and membership to memberOf, it reads
        // (&(objectClass=group)(!memberOf=*)).
        var filter =
            !string.IsNullOrEmpty(setting.Query)
                ? setting.Query
                : $"(&({objectClassAttribute}={LdapHelper.EscapeLdapString(groupValue)})(!{groupMembershipAttribute}=*))";

        // Logs the group filter at information level.
        _logger.LogInformation($"LDAP group filter: {filter}");

        // A paged search using the given page size and page count, capped by the configured size
        // limit. CheckConnectionAsync passes 1 and 1 to fetch only a sample.
        foreach (var result in connection.ExecutePaginationSearchRequest(searchBase, filter, _logger, pageSize,
                     pageCount, _ldapSettings.LdapSearchSizeLimit, cToken))
        {
            foreach (SearchResultEntry resultEntry in result.Entries)
            {
                if (IsTypeResultEntry(resultEntry, setting, TypeLdapSearchResultEntry.Group))
                {
                    var groupDn = resultEntry.DistinguishedName;
                    var groupName = resultEntry.Attributes.GetValue<string>(nameAttribute);
                    var sidGroup = LdapHelper.GetSidFromAttributeEntry(resultEntry.Attributes.GetValue(objectSidAttribute));

                    groups.Add(new ActiveDirectoryGroupData
                    {
                        Name = groupName,
                        DistinguishedName = groupDn,
                        Sid = sidGroup,
                        ParentGroupName = null
                    });
                    
                    // Maps DNs to names for finding parents. It starts with the top group and is
                    // rebuilt for each tree, so parents are found only among groups of the same
                    // tree.
                    var groupNamesDictionary = new Dictionary<string, string> { [groupDn] = groupName };
                    // With LdapMatchingRuleInChain set, membership is tested by plain equality,
                    // which matches direct members only. Otherwise the Active Directory in-chain
                    // matching rule is used, which also returns groups nested at any depth below.
                    var matchingRuleInChain = _ldapSettings.LdapMatchingRuleInChain ? "=" : ":1.2.840.113556.1.4.1941:=";
                    // For a top group CN=Staff,DC=ex with the setting off, the filter reads
                    // (&(objectClass=group)(memberOf:1.2.840.113556.1.4.1941:=CN=Staff,DC=ex)),
                    // and off Windows the DN is escaped.
                    var memberOfFilter =
                        $"(&({objectClassAttribute}={LdapHelper.EscapeLdapString(groupValue)})({groupMembershipAttribute}{matchingRuleInChain}{GetGroupDistinguishedNameByOs(groupDn)}))";
                    _logger.LogInformation($"LDAP group filter: {memberOfFilter}");
                    
                    foreach (var responseGroupsRecursive in
                             connection.ExecutePaginationSearchRequest(searchBase, memberOfFilter, _logger, pageSize,
                                 pageCount, _ldapSettings.LdapSearchSizeLimit, cToken))
                    {
                        // The first pass over a page records every returned group's DN and name,
                        // so the second pass can find parents among groups in the same page. A DN
                        // seen twice keeps its first name and logs a warning.
                        foreach (SearchResultEntry resultGroupEntryRecursive in responseGroupsRecursive.Entries)
                        {
                            if (!IsTypeResultEntry(resultEntry, setting, TypeLdapSearchResultEntry.Group))
                                continue;
                            
                            groupName = resultGroupEntryRecursive.Attributes.GetValue<string>(nameAttribute);
                            if (!groupNamesDictionary.TryAdd(resultGroupEntryRecursive.DistinguishedName, groupName))
                            {
                                _logger.LogWarning(
                                    $"groupNamesDictionary already contain key: {resultGroupEntryRecursive.DistinguishedName}. DictValue: {groupNamesDictionary[resultGroupEntryRecursive.DistinguishedName]}, NewValue: {groupName}");
                            }
                        }

                        // In the second pass, a group's parent is the first of its membership
                        // values whose DN is in the dictionary. For Dev, a member of Staff, the
                        // parent is Staff; for Backend, a member of Dev, the parent is Dev once
                        // Dev is recorded. A group with no known parent is not added.
                        foreach (SearchResultEntry resultGroupEntryRecursive in responseGroupsRecursive.Entries)
                        {
                            groupName = resultGroupEntryRecursive.Attributes.GetValue<string>(nameAttribute);
                            var valueOfMemberOf =
                                resultGroupEntryRecursive.Attributes.GetValues(groupMembershipAttribute);

                            foreach (byte[] byteString in valueOfMemberOf)
                            {
                                // Membership values are read as raw bytes and decoded as UTF-8, so
                                // they can be compared with the DNs stored as strings.
                                string groupDnString = Encoding.UTF8.GetString(byteString!);
                                if (!groupNamesDictionary.TryGetValue(groupDnString,
                                        out string? parentGroupName)) continue;

                                sidGroup = LdapHelper.GetSidFromAttributeEntry(
                                    resultGroupEntryRecursive.Attributes.GetValue(objectSidAttribute));
                                
                                groups.Add(new ActiveDirectoryGroupData
                                {
                                    Name = groupName,
                                    DistinguishedName = resultGroupEntryRecursive.DistinguishedName,
                                    Sid = sidGroup,
                                    ParentGroupName = parentGroupName
                                });
                                    
                                // Only one record is added per nested group, for its first known
                                // parent.
                                break;
                            }
                        }
                    }
                }
            }
        }

        return groups;
    }

    private string GetGroupDistinguishedNameByOs(string groupDistinguishedName)
    {
        // On Windows the DN goes into the filter as it is; on other platforms it is escaped first.
        return OperatingSystem.IsWindows() ? groupDistinguishedName : LdapHelper.EscapeLdapString(groupDistinguishedName);
    }

    /// <summary>
    /// Builds the user searches. Each group gives one filter asking for person entries that are
    /// members of that group and not disabled. With no groups, the result is just the base query.
    /// </summary>
    private IEnumerable<string> GetStringUserFiltersFromGroups(IEnumerable<ActiveDirectoryGroupData> groups,
        string baseQuery, LdapUserConnectorDTO setting)
    {
        var objectClassKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var objectClassUserKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Person);
        var memberOfKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);

        var result = new List<string>();

        var groupsList = groups.ToList();
        if (groupsList.Count == 0)
        {
            result.Add(baseQuery);
            return result;
        }
        
        result.AddRange(groupsList
            .Select(group =>
            {
                // The same switch as in GetLdapGroupEntries: "=" gives direct membership only, and
                // the in-chain rule gives membership at any depth.
                var matchingRuleInChain = _ldapSettings.LdapMatchingRuleInChain ? "=" : ":1.2.840.113556.1.4.1941:=";
                // The useraccountcontrol term uses the Active Directory bitwise-AND matching rule,
                // so entries with flag 2, the disabled-account bit, are left out.
                return $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(objectClassUserKeyword)})({memberOfKeyword}{matchingRuleInChain}{GetGroupDistinguishedNameByOs(group.DistinguishedName)})(!(useraccountcontrol:1.2.840.113556.1.4.803:=2)))";
            }));

        return result;
    }

    /// <summary>
    /// Reads users through each group filter, merges them by account name, and fills in their group
    /// names and hierarchy. With needAllGroups, each user's groups are re-read from their own
    /// membership attribute, and the ref list is replaced on return by all groups met that way,
    /// deduplicated by DN. Without it, nothing is added to the collected list, so the ref list
    /// comes back empty.
    /// </summary>
    private IEnumerable<ActiveDirectoryUserData> GetLdapUsersInGroups(DirectoryConnection connection,
        LdapUserConnectorDTO setting, ref List<ActiveDirectoryGroupData> groups, bool needAllGroups,
        string? findUser = null, int pageSize = 100, int? pageCount = null, CancellationToken cToken = default)
    {
        var users = new List<ActiveDirectoryUserData>();
        // Holds the allowed group DNs. When this set is empty, no membership is resolved and users
        // come back with no group names.
        var allowedGroups = GetFilteredUserGroups(connection, setting, _logger, cToken);

        var groupsForEnumerate = groups.ToList();
        var accountNameAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var memberOfAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var nameAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.Name);
        var mailAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.Mail);
        var nameAdditionProperty = setting.GetEntryAttribute(EntryAttributeKeyType.DisplayName);
        var searchBase = setting.SearchBase;

        // Maps DNs to names for matching membership values. DistinctBy keeps ToDictionary from
        // throwing on repeated DNs.
        Dictionary<string, string> groupNamesDictionary = groupsForEnumerate
            .DistinctBy(x => x.DistinguishedName)
            .ToDictionary(x => x.DistinguishedName, y => y.Name);

        // An empty group list makes this a single search with the connector's base Query.
        var usersFilters = GetStringUserFiltersFromGroups(groupsForEnumerate, setting.Query, setting);
        
        List<ActiveDirectoryGroupData> allGroups = [];

        foreach (var usersFilter in usersFilters)
        {
            List<SearchResponse> responses = [];
            responses.AddRange(connection.ExecutePaginationSearchRequest(searchBase, usersFilter, _logger, pageSize,
                pageCount, _ldapSettings.LdapSearchSizeLimit, cToken));
            
            foreach (var response in responses)
            {
                foreach (SearchResultEntry resultEntry in response.Entries)
                {
                    if (IsTypeResultEntry(resultEntry, setting, TypeLdapSearchResultEntry.User))
                    {
                        var userName = resultEntry.Attributes.GetValue<string>(accountNameAttribute);

                        // A user reached through several group filters is kept once, with the data
                        // from the first filter that returned them.
                        if (users.Any(x => x.Name == userName)) continue;
                        
                        // findUser limits the output to one account name, compared ignoring case.
                        // An empty value keeps every user.
                        if (!string.IsNullOrEmpty(findUser) && !findUser.Equals(userName, StringComparison.OrdinalIgnoreCase))
                            continue;
                            
                        string? mail = null;
                        if (resultEntry.Attributes.Contains(mailAttribute.ToLower()))
                        {
                            mail = resultEntry.Attributes.GetValue<string>(mailAttribute);
                        }

                        var sidUser = resultEntry.Attributes.GetUserSid(objectSidAttribute);
                        string? parentGroup = null;
                        List<string> matchedGroups = [];
                        // The display name falls back to the account name when the display-name
                        // attribute is missing.
                        string additionalUserName = userName;

                        if (resultEntry.Attributes.Contains(nameAdditionProperty.ToLower()))
                        {
                            additionalUserName = resultEntry.Attributes.GetValue<string>(nameAdditionProperty);
                        }

                        if (resultEntry.Attributes.Contains(memberOfAttribute) && !allowedGroups.IsNullOrEmpty())
                        {
                            if (needAllGroups)
                            {
                                // The user's own memberships replace the group list used for
                                // matching and for the hierarchy, for this user and all later
                                // ones. The cast assumes the connection is an LdapConnection.
                                groupsForEnumerate = GetLdapGroupsWithCacheFromMemberOf((LdapConnection)connection, setting, resultEntry,
                                    allGroups, allowedGroups).ToList();

                                allGroups.AddRange(groupsForEnumerate);
                                
                                groupNamesDictionary = groupsForEnumerate
                                    .DistinctBy(x => x.DistinguishedName)
                                    .ToDictionary(x => x.DistinguishedName, y => y.Name);
                            }

                            // parentGroup is the first membership value found in the map, and
                            // every matched value is listed in Groups.
                            foreach (byte[] byteString in resultEntry.Attributes.GetValues(memberOfAttribute))
                            {
                                var groupDnString = Encoding.UTF8.GetString(byteString!);
                                if (groupNamesDictionary.TryGetValue(groupDnString, out var groupName))
                                {
                                    matchedGroups.Add(groupName);
                                    parentGroup ??= groupName;
                                }
                            }
                        }

                        users.Add(new ActiveDirectoryUserData
                        {
                            Name = userName,
                            DisplayName = additionalUserName,
                            Email = mail,
                            Sid = sidUser,
                            ParentGroupName = parentGroup,
                            GroupHierarchy =
                                LdapHelper.GetGroupHierarchyForUserToString(parentGroup, groupsForEnumerate),
                            DistinguishedName = resultEntry.DistinguishedName,
                            SAmAccountName = userName,
                            Groups = matchedGroups
                        });
                    }
                }
            }
        } 
        
        // The caller's list is assigned through ref; this is how the method hands back groups.
        groups = allGroups.DistinctBy(x => x.DistinguishedName).ToList();
        
        return users;
    }

    /// <summary>
    /// Collects the DNs of groups returned by the connector's UserGroupQuery, or of every group
    /// with a cn when the query is blank. The set compares DNs ignoring case.
    /// </summary>
    private HashSet<string> GetFilteredUserGroups(DirectoryConnection connection, LdapUserConnectorDTO setting,
        ILogger logger, CancellationToken cToken)
    {
        HashSet<string> allowedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var groupFilterQuery = string.IsNullOrWhiteSpace(setting.UserGroupQuery)
            ? DEFAULT_USER_GROUP_QUERY
            : setting.UserGroupQuery;

        // Here the configured search size limit is passed in the page-size position, and the size
        // limit is fixed at 5000.
        foreach (var response in connection.ExecutePaginationSearchRequest(setting.SearchBase, groupFilterQuery, _logger, _ldapSettings.LdapSearchSizeLimit, sizeLimit: 5000, cToken: cToken))
        {
            foreach (SearchResultEntry entry in response.Entries)
            {
                allowedGroups.Add(entry.DistinguishedName);
            }
        }

        return allowedGroups;
    }

    /// <summary>
    /// Looks up one account name under each user filter in turn. It returns at the first response
    /// whose first entry is a user, importing that user when the provider key marks the result
    /// authenticated. It returns null when no filter finds a user, so the caller moves on to the
    /// next connector.
    /// </summary>
    private async Task<LdapAuth?> GetLdapAuthLazyUserOrDefault(
        LdapConnection connection, LdapUserConnectorDTO setting, IEnumerable<ActiveDirectoryGroupData> groups,
        string userName,
        int pageSize = 100, int? pageCount = null, CancellationToken cToken = default)
    {
        var result = new LdapAuth
        {
            Authenticated = false
        };
        var groupsForEnumerate = groups.ToList();
        var accountNameAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var searchBase = setting.SearchBase;
        var userFilters = GetStringUserFiltersFromGroups(groupsForEnumerate, setting.Query, setting);

        foreach (var userFilter in userFilters)
        {
            // The base query must be a filter wrapped in parentheses. With base
            // (objectClass=person) and account attribute sAMAccountName, user jdoe gives
            // (&(objectClass=person)(sAMAccountName=jdoe)).
            var filter = $"(&{userFilter}({accountNameAttribute}={LdapHelper.EscapeLdapString(userName)}))";
            List<SearchResponse> responses = [];
            responses.AddRange(connection.ExecutePaginationSearchRequest(searchBase, filter, _logger, pageSize, pageCount, _ldapSettings.LdapSearchSizeLimit, cToken));

            foreach (var response in responses)
            {
                // Only the first entry of each response is checked. An empty page or a non-user
                // first entry moves on to the next page or filter.
                if (response.Entries.Count <= 0 || !IsTypeResultEntry(response.Entries[0], setting, TypeLdapSearchResultEntry.User))
                    continue;
                
                _logger.LogInformation("LDAP filter : {Filter}", filter);
                result.SetProviderKey(response, objectSidAttribute);

                if (result.Authenticated)
                {
                    // The import runs on the same user-bound connection, with isAuth true, before
                    // the result is returned.
                    await ImportLazyUserAsync(connection, setting, response.Entries[0], userName, true, cToken);
                }

                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// For each requested name, runs one person search, resolves that user's allowed groups from
    /// their membership attribute, and builds the user records. Names with no user entry are
    /// skipped. Groups from all users are returned once per DN.
    /// </summary>
    private (IEnumerable<ActiveDirectoryUserData>, IEnumerable<ActiveDirectoryGroupData>) GetLdapUsersByNamesAsync(
        DirectoryConnection connection, LdapUserConnectorDTO setting, IEnumerable<string> userNames,
        int pageSize = 100, int? pageCount = null, CancellationToken cToken = default)
    {
        var users = new List<ActiveDirectoryUserData>();
        var allGroups = new List<ActiveDirectoryGroupData>();

        var accountNameAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var nameAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.DisplayName);
        var objectClassAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var personAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.Person);

        // The allowed set is read once and shared by every name in the loop.
        var allowedGroups = GetFilteredUserGroups(connection, setting, _logger, cToken);
            
        foreach (var userName in userNames)
        {
            var filter =
                $"(&({objectClassAttribute}={LdapHelper.EscapeLdapString(personAttribute)})({accountNameAttribute}={LdapHelper.EscapeLdapString(userName)}))";

            var userLdapResult = connection.ExecuteSearchRequest(setting.SearchBase, filter, _logger);
            
            // A name is skipped when the search returns no entries or its first entry is not a
            // user.
            if(userLdapResult.Entries == null || userLdapResult.Entries.Count == 0) continue;
            
            if (!IsTypeResultEntry(userLdapResult.Entries[0], setting, TypeLdapSearchResultEntry.User)) continue;
            
            // The cast assumes the connection is an LdapConnection. No cancellation token is
            // passed here.
            var groups = GetLdapGroupsFromMemberOf((LdapConnection)connection, setting, userLdapResult.Entries[0], allowedGroups).ToList();
            // GetActiveDirectoryUserData runs the same filter again to build the user records,
            // matching memberships against this user's groups.
            var usersForGroup = GetActiveDirectoryUserData(connection, setting, filter, groups, userName);
                
            users.AddRange(usersForGroup);
            allGroups.AddRange(groups);
        }
        
        return (users, allGroups.DistinctBy(x => x.DistinguishedName));
    }

    /// <summary>
    /// Builds user records from a single search, matching membership values against the given
    /// groups by DN.
    /// </summary>
    private List<ActiveDirectoryUserData> GetActiveDirectoryUserData(DirectoryConnection connection,
        LdapUserConnectorDTO setting, string filter, IEnumerable<ActiveDirectoryGroupData> groups, string userName)
    {
        var groupsForEnumerate = groups.ToList();
        
        var accountNameAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var memberOfAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var nameAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.Name);
        var mailAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.Mail);
        var nameAdditionProperty = setting.GetEntryAttribute(EntryAttributeKeyType.DisplayName);
        var searchBase = setting.SearchBase;
        var groupNamesDictionary = groupsForEnumerate
            .DistinctBy(x => x.DistinguishedName)
            .ToDictionary(x => x.DistinguishedName, y => y.Name);

        var response = connection.ExecuteSearchRequest(searchBase, filter, _logger);

        List<ActiveDirectoryUserData> users = [];

        foreach (SearchResultEntry resultEntry in response.Entries)
        {
            if (IsTypeResultEntry(resultEntry, setting, TypeLdapSearchResultEntry.User))
            {
                var nameUser = resultEntry.Attributes.GetValue<string>(accountNameAttribute);

                // An entry is kept when its account name equals the requested name ignoring case,
                // or when the account name is empty.
                if (string.IsNullOrEmpty(nameUser) || nameUser.Equals(userName, StringComparison.OrdinalIgnoreCase))
                {
                    string? email = null;
                    if (resultEntry.Attributes.Contains(mailAttribute.ToLower()))
                    {
                        email = resultEntry.Attributes.GetValue<string>(mailAttribute);
                    }

                    var sidUser = resultEntry.Attributes.GetUserSid(objectSidAttribute);
                    string? parentGroup = null;
                    List<string> matchedGroups = [];
                    // The display name defaults to the requested name when the display-name
                    // attribute is missing.
                    var additionalNameUser = userName;

                    if (resultEntry.Attributes.Contains(nameAdditionProperty.ToLower()))
                    {
                        additionalNameUser = resultEntry.Attributes.GetValue<string>(nameAdditionProperty);
                    }

                    if (resultEntry.Attributes.Contains(memberOfAttribute))
                    {
                        var valuesOfMemberAttribute = resultEntry.Attributes.GetValues(memberOfAttribute);

                        foreach (byte[] byteString in valuesOfMemberAttribute)
                        {
                            var groupDn = Encoding.UTF8.GetString(byteString!);
                            if (groupNamesDictionary.TryGetValue(groupDn, out var groupName))
                            {
                                matchedGroups.Add(groupName);
                                // The first matching membership becomes the parent, and all
                                // matches are listed in Groups.
                                parentGroup ??= groupName;
                            }
                        }
                    }

                    // Name and SAmAccountName take the requested name as passed in, not the
                    // directory's spelling of it.
                    users.Add(new ActiveDirectoryUserData
                    {
                        Name = userName,
                        DisplayName = additionalNameUser,
                        Email = email,
                        Sid = sidUser,
                        ParentGroupName = parentGroup,
                        GroupHierarchy =
                            LdapHelper.GetGroupHierarchyForUserToString(parentGroup, groupsForEnumerate),
                        DistinguishedName = resultEntry.DistinguishedName,
                        SAmAccountName = userName,
                        Groups = matchedGroups
                    });
                }
            }
        }

        return users;
    }

    /// <summary>
    /// Searches for one account in each given group. It returns one user record per group where the
    /// account is found, plus the groups on each record's hierarchy, with repeated groups removed
    /// by Distinct.
    /// </summary>
    private ActiveDirectoryImportData FindUserInLdapGroups(DirectoryConnection connection,
        LdapUserConnectorDTO setting, IEnumerable<ActiveDirectoryGroupData> groups, string findUserName)
    {
        var result = new ActiveDirectoryImportData
        {
            ActiveDirectoryImportedGroups = new List<ActiveDirectoryGroupData>(),
            ActiveDirectoryImportedUsers = new List<ActiveDirectoryUserData>()
        };

        var groupsForEnumerate = groups.ToList();
        var searchBase = setting.SearchBase;
        var groupNamesDictionary = groupsForEnumerate
            .DistinctBy(x => x.DistinguishedName)
            .ToDictionary(x => x.DistinguishedName, y => y.Name);

        var accountNameAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var memberOfAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var nameAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.Name);
        var mailAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.Mail);
        var objectClassAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var personAttribute = setting.GetEntryAttribute(EntryAttributeKeyType.Person);

        foreach (var group in groupNamesDictionary)
        {
            var matchingRuleInChain = _ldapSettings.LdapMatchingRuleInChain ? "=" : ":1.2.840.113556.1.4.1941:=";
            // The group DN is always escaped here, whatever the platform, unlike the filters built
            // through GetGroupDistinguishedNameByOs.
            var memberOfFilter =
                $"(&({objectClassAttribute}={LdapHelper.EscapeLdapString(personAttribute)})({accountNameAttribute}={LdapHelper.EscapeLdapString(findUserName)})({memberOfAttribute}{matchingRuleInChain}{LdapHelper.EscapeLdapString(group.Key)})(!(useraccountcontrol:1.2.840.113556.1.4.803:=2)))";

            List<SearchResponse> responses = [];
            // The token passed is default, so callers cannot cancel this search.
            responses.AddRange(connection.ExecutePaginationSearchRequest(searchBase, memberOfFilter, _logger, pageSize: 100, cToken: default, sizeLimit: _ldapSettings.LdapSearchSizeLimit));
            
            foreach (var response in responses)
            {
                foreach (SearchResultEntry resultEntry in response.Entries)
                {
                    var nameUser = resultEntry.Attributes.GetValue<string>(accountNameAttribute);
                    string? email = null;

                    if (resultEntry.Attributes.Contains(mailAttribute.ToLower()))
                    {
                        email = resultEntry.Attributes.GetValue<string>(mailAttribute);
                    }

                    var sidUser = resultEntry.Attributes.GetUserSid(objectSidAttribute);
                    var valueOfMemberOf = resultEntry.Attributes.GetValues(memberOfAttribute);

                    string? parentGroup = null;
                    // The parent is the first membership value present in the group map; the loop
                    // stops there.
                    foreach (byte[] byteString in valueOfMemberOf)
                    {
                        var groupDn = Encoding.UTF8.GetString(byteString!);
                        if (groupNamesDictionary.TryGetValue(groupDn, out var groupName))
                        {
                            parentGroup = groupName;
                            break;
                        }
                    }

                    // An account found through several groups is added once for each of those
                    // groups.
                    result.ActiveDirectoryImportedUsers.Add(new ActiveDirectoryUserData
                    {
                        Name = nameUser,
                        Email = email,
                        Sid = sidUser,
                        ParentGroupName = parentGroup,
                        GroupHierarchy = LdapHelper.GetGroupHierarchyForUserToString(parentGroup, groupsForEnumerate),
                        DistinguishedName = resultEntry.DistinguishedName,
                    });

                    // Adds the groups along the hierarchy of this record's parent group.
                    result.ActiveDirectoryImportedGroups.AddRange(
                        LdapHelper.GetGroupHierarchyForUserToList(parentGroup, groupsForEnumerate));
                }
            }
        }

        result.ActiveDirectoryImportedGroups = result.ActiveDirectoryImportedGroups.Distinct().ToList();

        return result;
    }

    /// <summary>
    /// Check connection to active directory server.
    /// </summary>
    /// <param name="setting">
    /// Active directory user connect settings.
    /// </param>
    /// <param name="cToken">
    /// Cancellation token.
    /// </param>
    /// <returns>
    /// Returns success response, if connection normally and active directory configured correctly, otherwise error.
    /// </returns>
    public Task<IOperationResult> CheckConnectionAsync(LdapUserConnectorDTO setting,
        CancellationToken cToken = default)
    {
        // All the work is synchronous, and the result is wrapped in a completed task. Any failure,
        // from connection setup to the trial searches, becomes an Error result rather than an
        // exception.
        try
        {
            using var connection = CreateConnection(setting, cToken);

            try
            {
                switch (setting.BindType)
                {
                    case LdapAuthTypeEnum.Simple:
                        connection.Bind(CreateCredential(setting, cToken));
                        break;
                    case LdapAuthTypeEnum.GSSAPI:
                        connection.Bind();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (LdapException ex)
            {
                _logger.LogError(ex,
                    "An error occurred when binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                    setting.User, ex.ErrorCode, ex.Message);
                return Task.FromResult<IOperationResult>(OperationResult.Error(ex));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "An error occurred when binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}",
                    setting.User, ex.Message);
                return Task.FromResult<IOperationResult>(OperationResult.Error(ex));
            }

            if (setting.UseLazyLoad)
            {
                // Lazy connectors are checked by running the base query and the user-group query
                // once each with a one-entry page. A bad filter or search base therefore fails
                // here. FirstOrDefault enumerates the first page, and its value is discarded.
                connection.ExecutePaginationSearchRequest(setting.SearchBase, setting.Query, _logger, pageCount: 1,
                    pageSize: 1, cToken: cToken).FirstOrDefault();
                connection.ExecutePaginationSearchRequest(
                    setting.SearchBase, 
                    string.IsNullOrWhiteSpace(setting.UserGroupQuery) ? DEFAULT_USER_GROUP_QUERY : setting.UserGroupQuery,
                    _logger, pageCount: 1, pageSize: 1, cToken: cToken).FirstOrDefault();
            }
            else
            {
                // Other connectors are checked with a one-page, one-entry run of the same group
                // and user reads that the full import uses.
                var groups = GetLdapGroupEntries(connection, setting, 1, 1, cToken).ToList();
                GetLdapUsersInGroups(connection, setting, ref groups, needAllGroups: false, pageSize: 1,
                    pageCount: 1, cToken: cToken);
            }

            // TLS is stopped only on this success path. The using declaration disposes the
            // connection in every case.
            if (setting.IsTls && connection != null) connection.SessionOptions.StopTransportLayerSecurity();

            return Task.FromResult<IOperationResult>(OperationResult.Success());
        }
        catch (LdapException exLdap)
        {
            _logger.LogError(exLdap,
                "An error occurred when connecting or binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                setting.User, exLdap.ErrorCode, exLdap.Message);

            return Task.FromResult<IOperationResult>(OperationResult.Error(exLdap));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "An error occurred when connecting or binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}",
                setting.User, ex.Message);
            return Task.FromResult<IOperationResult>(OperationResult.Error(ex));
        }
    }

    /// <summary>
    /// Gets active directory groups, users and connectors ids from active directory server.
    /// </summary>
    /// <param name="settings">
    /// Active directory user connect settings.
    /// </param>
    /// <param name="cToken">
    /// Cancellation token.
    /// </param>
    /// <returns>
    /// Returns collection active directory import data, if operation was successful, otherwise error with exception.
    /// </returns>
    public async Task<IOperationResult<CollectionActiveDirectoryImportData>> GetActiveDirectoryUsersAsync(
        IEnumerable<LdapUserConnectorDTO> settings,
        CancellationToken cToken = default)
    {
        // ImportData and ConnectorIds grow together, so entry i in each list belongs to the same
        // connector.
        var result = new CollectionActiveDirectoryImportData
        {
            ConnectorIds = new List<int>(),
            ImportData = new List<ActiveDirectoryImportData>()
        };

        // Connectors are processed one at a time. The first failure returns Error and discards the
        // data already gathered for earlier connectors.
        foreach (LdapUserConnectorDTO setting in settings)
        {
            LdapConnection? connection = null;
            try
            {
                connection = CreateConnection(setting, cToken);

                try
                {
                    switch (setting.BindType)
                    {
                        case LdapAuthTypeEnum.Simple:
                            connection.Bind(CreateCredential(setting, cToken));
                            break;
                        case LdapAuthTypeEnum.GSSAPI:
                            connection.Bind();
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (LdapException exLdap)
                {
                    _logger.LogError(exLdap,
                        "An error occurred when binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                        setting.User, exLdap.ErrorCode, exLdap.Message);

                    return OperationResult.Error<CollectionActiveDirectoryImportData>(exLdap);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "An error occurred when binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}",
                        setting.User, ex.Message);

                    return OperationResult.Error<CollectionActiveDirectoryImportData>(ex);
                }

                // Groups start as the group trees. GetLdapUsersInGroups then replaces them through
                // ref with the groups met on users' memberships, so those are the groups reported.
                var groups = GetLdapGroupEntries(connection, setting, cToken: cToken).ToList();
                var users = GetLdapUsersInGroups(connection, setting, ref groups, needAllGroups: true, cToken: cToken);

                result.ImportData.Add(new ActiveDirectoryImportData
                {
                    ActiveDirectoryImportedGroups = groups.ToList(),
                    ActiveDirectoryImportedUsers = users.ToList(),
                });

                result.ConnectorIds.Add(setting.Connector.Id);

                if (setting.IsTls) connection.SessionOptions.StopTransportLayerSecurity();
            }
            catch (LdapException exLdap)
            {
                _logger.LogError(exLdap,
                    "An error occurred when connecting or binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                    setting.User, exLdap.ErrorCode, exLdap.Message);

                return OperationResult.Error<CollectionActiveDirectoryImportData>(exLdap);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "An error occurred when connecting or binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}",
                    setting.User, ex.Message);
                return OperationResult.Error<CollectionActiveDirectoryImportData>(ex);
            }
            finally
            {
                connection?.Dispose();
            }
        }

        return OperationResult.Success(result);
    }

    /// <summary>
    /// Gets active directory users, groups and connector ids from Active directory server by given user names.
    /// </summary>
    /// <param name="settings">
    /// Active directory user connect settings.
    /// </param>
    /// <param name="userNames">
    /// Collection of user names to find.
    /// </param>
    /// <param name="cToken">
    /// Cancellation token.
    /// </param>
    /// <returns>
    /// Returns collection active directory import data, if operation was successful, otherwise error with exception.
    /// </returns>
    public async Task<IOperationResult<CollectionActiveDirectoryImportData>> GetActiveDirectoryUsersByUserNamesAsync(
        LdapUserConnectorDTO settings, IEnumerable<string> userNames,
        CancellationToken cToken = default)
    {
        // Follows the same flow as the full import, for a single connector, with users read by
        // name instead of through group filters.
        var result = new CollectionActiveDirectoryImportData
        {
            ConnectorIds = new List<int>(),
            ImportData = new List<ActiveDirectoryImportData>()
        };

        LdapConnection? connection = null;
        try
        {
            connection = CreateConnection(settings, cToken);
            try
            {
                switch (settings.BindType)
                {
                    case LdapAuthTypeEnum.Simple:
                        connection.Bind(CreateCredential(settings, cToken));
                        break;
                    case LdapAuthTypeEnum.GSSAPI:
                        connection.Bind();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (LdapException exLdap)
            {
                _logger.LogError(exLdap,
                    "An error occurred when binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                    settings.User, exLdap.ErrorCode, exLdap.Message);

                return OperationResult.Error<CollectionActiveDirectoryImportData>(exLdap);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "An error occurred when binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}",
                    settings.User, ex.Message);

                return OperationResult.Error<CollectionActiveDirectoryImportData>(ex);
            }

            // Groups come only from the memberships of the users found, limited to the allowed
            // set.
            var (usersResult, groupsResult)
                = GetLdapUsersByNamesAsync(connection, settings, userNames, cToken: cToken);

            result.ImportData.Add(new ActiveDirectoryImportData
            {
                ActiveDirectoryImportedGroups = groupsResult.ToList(),
                ActiveDirectoryImportedUsers = usersResult.ToList(),
            });

            result.ConnectorIds.Add(settings.Connector.Id);

            // TLS is stopped only on this success path. The finally below disposes the connection
            // on every exit.
            if (settings.IsTls) connection.SessionOptions.StopTransportLayerSecurity();
        }
        catch (LdapException exLdap)
        {
            _logger.LogError(exLdap,
                "An error occurred when connecting or binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}",
                settings.User, exLdap.ErrorCode, exLdap.Message);

            return OperationResult.Error<CollectionActiveDirectoryImportData>(exLdap);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "An error occurred when connecting or binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}",
                settings.User, ex.Message);
            return OperationResult.Error<CollectionActiveDirectoryImportData>(ex);
        }
        finally
        {
            connection?.Dispose();
        }

        return OperationResult.Success(result);
    }

    #endregion

    /// <summary>
    /// Ldap search result type.
    /// </summary>
    private enum TypeLdapSearchResultEntry
    {
        /// <summary>
        /// Values start at 1, so the default zero matches neither branch of IsTypeResultEntry.
        /// </summary>
        Group = 1, // group
        User = 2 // user
    }
}
