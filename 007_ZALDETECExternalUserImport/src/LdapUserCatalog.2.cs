/*
 * Reads users and groups from LDAP directories through an ILdapProvider and turns them into import
 * data; it also checks connections and authenticates users against the same directories. Each
 * public entry point binds with the connector's own credentials, runs paged searches whose filters
 * are built from the connector's attribute mapping, Query and UserGroupQuery, and then
 * disconnects. An import first detects whether Query selects users or groups. It then loads users
 * with their group DNs, fetches those groups in batches of DNs, and applies three filters in a
 * fixed order: user name validation, group validation against the users' groups, and trimming each
 * user's groups to the kept set. Password authentication finds the user entry with the service
 * bind, then proves the password with a second simple bind as that user. Most provider calls run
 * inside ExecuteSafelyAsync, which turns exceptions into failed Result values instead of letting
 * them propagate.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.Enums;
using ZALDETEC.ExternalUserImport.Extensions;
using ZALDETEC.ExternalUserImport.Helpers;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Operations;
using System.DirectoryServices.Protocols;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALDETEC.ExternalUserImport
{
    /// <summary>
    ///     Service for retrieving users and groups from LDAP directories.
    ///     Provides filtering of users and groups before export.
    ///     Uses modern LDAP library .NET 7 for communication with LDAP.
    /// </summary>
    /// <remarks>
    ///     Key optimizations:
    ///     <br /> - Filtering LDAP via custom filter + group whitelist.
    ///     <br /> - Pagination LDAP Controls v3.
    ///     <br /> - Batched loading of groups.
    ///     <br />
    /// </remarks>
    public sealed class LdapUserCatalog : ILdapUserCatalog
    {
        private readonly ILogger<LdapUserCatalog> _logger;
        /// <summary>
        /// Read once from options in the constructor; this class only uses its
        /// LdapMatchingRuleInChain flag, which decides whether memberOf filters also match nested
        /// membership.
        /// </summary>
        private readonly LdapSettings _settings;
        /// <summary>
        /// All directory I/O (bind, paged search, disconnect) goes through this provider; the class
        /// itself only builds filter strings and maps returned entries to DTOs.
        /// </summary>
        private readonly ILdapProvider _ldapProvider;

        /// <summary>
        /// Size of a packet containing group names with LDAP
        /// </summary>
        private const int GROUP_BATCH_SIZE = 500;

        /// <summary>
        /// Negated extensible-match clause on useraccountcontrol that is ANDed into every user
        /// search filter built here; the DetectQueryKind probe, the group-query search and the
        /// group loads run without it.
        /// </summary>
        private const string DISABLED_FILTER = "(!(useraccountcontrol:1.2.840.113556.1.4.803:=2))";

        /// <summary>
        /// Regular expression for allowed names of AD users
        /// </summary>
        private static readonly Regex UserAllowedRegex = new Regex(
            @"^(?!\d+$)(?=[\p{L}\p{Nd}])[\p{L}\p{Nd}\-_.@]*?(?<![-_.=, ])$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant
        );

        /// <summary>
        /// Regular expression for allowed names of AD groups
        /// </summary>
        private static readonly Regex GroupAllowedRegex = new Regex(
            @"^(?!\d+$)(?=[\p{L}\p{Nd}])[\p{L}\p{Nd}\-_.=, !#]*?(?<![-_.=, ])$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant
        );
        /// <summary>
        ///     LDAP service constructor. Works via provider LDAP.
        /// </summary>
        public LdapUserCatalog(ILogger<LdapUserCatalog> logger, IOptions<LdapSettings> ldapSettings, ILdapProvider ldapProvider)
        {
            _logger = logger;
            _ldapProvider = ldapProvider;
            // IOptions does not reload, so the settings object taken here stays the one this
            // instance uses for its whole lifetime.
            _settings = ldapSettings.Value;
        }

        /// <summary>
        /// Fast bulk import users and groups from multiple AD connectors
        /// </summary>
        /// <param name="connectors">List of active connectors to import from.</param>
        /// <param name="cToken">A token to stop asynchronous operation</param>
        /// <returns>A result indicating the outcome of the operation.</returns>
        public async Task<IOperationResult<CollectionActiveDirectoryImportData>> ImportMultiConnectorsAsync(
            IEnumerable<LdapUserConnector> connectors, CancellationToken cToken = default)
        {
            // ConnectorIds and ImportData are filled in step, one entry each per connector that
            // bound, so index i of one list describes the same connector as index i of the other;
            // connectors that fail to bind appear in neither list.
            var result = new CollectionActiveDirectoryImportData
            {
                ConnectorIds = [],
                ImportData = []
            };

            // connectors is enumerated here for the count and again by the loop, so a lazily
            // produced sequence is evaluated twice.
            _logger.LogInformation("Import for non-lazy connectors started. Connector count: {Count}.", connectors.Count());

            foreach (var connector in connectors)
            {
                // The scope attaches connector identity and both filters to every log entry
                // written for this connector, including entries from the private helpers; it
                // closes at the end of the loop iteration.
                using var disposable = _logger.BeginScope(new Dictionary<string, object>
                {
                    ["ConnectorId"] = connector.Connector.Id,
                    ["ConnectorName"] = connector.Connector.Name,
                    ["Server"] = connector.Server,
                    ["Domain"] = connector.Domain,
                    ["UserFilter"] = connector.Query,
                    ["GroupFilter"] = connector.UserGroupQuery
                });

                _logger.LogInformation(
                    "Import for connector: ConnectorId={ConnectorId}, ConnectorName={ConnectorName}, Server={Server}, Domain={Domain}, UserFilter={UserFilter} GroupFilter={GroupFilter}",
                    connector.Connector.Id, connector.Connector.Name, connector.Server, connector.Domain, connector.Query, connector.UserGroupQuery);

                // A bind failure, whether returned or thrown, arrives as a failed Result; the
                // connector is logged and skipped, and the loop goes on with the next one.
                var connectionResult = await ExecuteSafelyAsync(() =>
                { return _ldapProvider.ConnectAndBindAsync(connector, cToken); });

                if (connectionResult.IsFailure)
                {
                    _logger.LogError("Error when bind connector: {Error}", connectionResult.Exception.Message);
                    continue;
                }

                // The connection's lifetime is tied to the loop iteration: DisconnectAsync at the
                // end of the body runs first, then the using disposes the connection when the
                // iteration leaves scope.
                using var connection = connectionResult.Value;
                // Loads users through whichever path DetectQueryKind picks (user query or group
                // query), together with the case-insensitive union of all group DNs those users
                // belong to.
                var usersWithGroupsResult = await ExecuteSafelyAsync(() =>
                { return LoadUsersWithGroups(connection, connector, cToken); });

                var (rawUsers, userGroupDns) = usersWithGroupsResult.Value;
                _logger.LogInformation("Users received: {Count}", rawUsers.Count);

                // Only groups that at least one loaded user belongs to are requested, in batches
                // of GROUP_BATCH_SIZE DNs, so unrelated directory groups are never fetched.
                var allGroupsResult = await ExecuteSafelyAsync(() => LoadUserGroupsOnlyAsync(connection, connector, userGroupDns, cToken));
                var allGroups = allGroupsResult.Value;
                _logger.LogInformation("Groups received: {Count}", allGroups.Count);

                // The three filter steps must run in this order. FilterGroups needs the users'
                // validated group DN lists, and ApplyGroupWhitelistToUsers needs the kept groups,
                // so that every DN left on a user names a group that is also exported. Example: a
                // user in CN=A and CN=B, where B's entry was not returned by the group search,
                // ends with only A.
                var filteredUsers = FilterUsers(rawUsers);
                var filteredGroups = FilterGroups(allGroups, filteredUsers);
                filteredUsers = ApplyGroupWhitelistToUsers(filteredUsers, filteredGroups);

                _logger.LogInformation("Filtered users: {Count}", filteredUsers.Count);
                _logger.LogInformation("Filtered groups: {Count}", filteredGroups.Count);

                result.ConnectorIds.Add(connector.Connector.Id);
                result.ImportData.Add(new ActiveDirectoryImportData
                {
                    ActiveDirectoryImportedGroups = filteredGroups,
                    ActiveDirectoryImportedUsers = filteredUsers
                });

                await _ldapProvider.DisconnectAsync(connection, connector);
            }

            _logger.LogInformation(
                "Users and groups have been successfully uploaded from AD. Connector count: {ConnectorCount}, Total imports: {ImportDataCount}.", result.ConnectorIds.Count, result.ImportData.Count);

            // Success is returned even when every connector failed to bind; callers detect skipped
            // connectors by their absence from ConnectorIds.
            return OperationResult.Success(result);
        }

        /// <summary>
        /// Resource-saving bulk import users and groups from multiple AD connectors
        /// </summary>
        /// <param name="connectors">List of active connectors to import from.</param>
        /// <param name="userNames">Users that need to be imported</param>
        /// <param name="cToken">A token to stop asynchronous operation</param>
        /// <returns>A result indicating the outcome of the operation.</returns>
        public async Task<IOperationResult<CollectionActiveDirectoryImportData>> ImportMultiLazyConnectorsAsync(
            IEnumerable<LdapUserConnector> connectors, IEnumerable<string> userNames, CancellationToken cToken = default)
        {
            var result = new CollectionActiveDirectoryImportData
            {
                ConnectorIds = [],
                ImportData = []
            };

            _logger.LogInformation(
                "Manual synchronization for lazy connectors started. Connector count: {Count}", connectors.Count());

            // The names are materialized once, so the emptiness test and the set below do not
            // enumerate the caller's sequence twice.
            var userNameList = userNames.ToList();

            // With no names there is nothing to load, so every connector gets an empty entry
            // without any bind. Unlike the main loop, this branch lists all connectors, including
            // ones that would not have bound.
            if (!userNameList.Any())
            {
                foreach (var connector in connectors)
                {
                    result.ConnectorIds.Add(connector.Connector.Id);
                    result.ImportData.Add(new ActiveDirectoryImportData
                    {
                        ActiveDirectoryImportedGroups = [],
                        ActiveDirectoryImportedUsers = []
                    });
                }

                return OperationResult.Success(result);
            }

            // The set removes duplicates ignoring case, so 'Alice' and 'alice' become one name;
            // each remaining name later becomes one OR term in the user filter.
            var userNameSet = new HashSet<string>(userNameList, StringComparer.OrdinalIgnoreCase);

            _logger.LogInformation("User names for synchronization: {userNameSet}", userNameSet);

            foreach (var connector in connectors)
            {
                using var disposable = _logger.BeginScope(new Dictionary<string, object>
                {
                    ["ConnectorId"] = connector.Connector.Id,
                    ["ConnectorName"] = connector.Connector.Name,
                    ["Server"] = connector.Server,
                    ["Domain"] = connector.Domain,
                    ["UserFilter"] = connector.Query,
                    ["GroupFilter"] = connector.UserGroupQuery
                });
                _logger.LogInformation(
                    "Import for connector: ConnectorId={ConnectorId}, ConnectorName={ConnectorName}, Server={Server}, Domain={Domain}, UserFilter={UserFilter} GroupFilter={GroupFilter}",
                    connector.Connector.Id, connector.Connector.Name, connector.Server, connector.Domain, connector.Query, connector.UserGroupQuery);

                // Same skip-on-bind-failure rule as the full import: the connector is left out of
                // both result lists.
                var connectionResult = await ExecuteSafelyAsync(() => _ldapProvider.ConnectAndBindAsync(connector, cToken)
                );
                if (connectionResult.IsFailure)
                {
                    _logger.LogError("Error when bind connector: {Error}", connectionResult.Exception.Message);
                    continue;
                }

                using var connection = connectionResult.Value;

                // Load only needed users
                var usersWithGroupsResult = await ExecuteSafelyAsync(() => LoadSpecificUsersWithGroups(connection, connector, userNameSet, cToken));

                var (rawUsers, userGroupDns) = usersWithGroupsResult.Value;
                _logger.LogInformation("Users received: {Count}", rawUsers.Count);

                var allGroupsResult = await ExecuteSafelyAsync(() => LoadUserGroupsOnlyAsync(connection, connector, userGroupDns, cToken));
                var allGroups = allGroupsResult.Value;
                _logger.LogInformation("Groups received: {Count}", allGroups.Count);

                // Filtering here runs on the selected users only, so FilterGroups keeps just the
                // groups those users belong to.
                var filteredUsers = FilterUsers(rawUsers);
                var filteredGroups = FilterGroups(allGroups, filteredUsers);
                filteredUsers = ApplyGroupWhitelistToUsers(filteredUsers, filteredGroups);

                _logger.LogInformation("Filtered users: {Count}", filteredUsers.Count);
                _logger.LogInformation("Filtered groups: {Count}", filteredGroups.Count);


                result.ConnectorIds.Add(connector.Connector.Id);
                result.ImportData.Add(new ActiveDirectoryImportData
                {
                    ActiveDirectoryImportedGroups = filteredGroups,
                    ActiveDirectoryImportedUsers = filteredUsers
                });

                await _ldapProvider.DisconnectAsync(connection,connector);
            }

            _logger.LogInformation(
                "Manual synchronization completed. Connector count: {ConnectorCount}, Total imports: {ImportDataCount}",
                result.ConnectorIds.Count, result.ImportData.Count);

            return OperationResult.Success(result);
        }

        /// <summary>
        /// Verify that a connection with a given connection link is successful
        /// </summary>
        /// <param name="connector">Connector connection string.</param>
        /// <param name="cToken">A token to stop asynchronous operation</param>
        /// <returns>A result indicating the outcome of the operation.</returns>
        public async Task<IOperationResult> CheckConnectionAsync(LdapUserConnector connector, CancellationToken cToken = default)
        {
            // The check binds with the connector's configured credentials; a bind error is
            // returned directly as the operation error.
            var connectionResult = await ExecuteSafelyAsync(() => _ldapProvider.ConnectAndBindAsync(connector, cToken));

            if (connectionResult.IsFailure)
            {
                return OperationResult.Error(connectionResult.Exception);
            }

            using var connection = connectionResult.Value;

            // Both checks run on the same bound connection, and the finally disconnects it
            // whichever branch returns.
            try
            {
                // Exceptions thrown while probing the user query are returned as the operation
                // error, before the group check is attempted.
                var usersResult = await ExecuteSafelyAsync(() => CheckUsersExist(connection, connector, cToken));

                if (usersResult.IsFailure)
                {
                    return OperationResult.Error(usersResult.Exception);
                }

                // Runs only after the user check succeeded, so a broken user query is reported
                // before any group problem.
                var groupsResult = await ExecuteSafelyAsync(() => CheckGroupsExist(connection, connector, cToken));

                if (groupsResult.IsFailure)
                {
                    return OperationResult.Error(groupsResult.Exception);
                }

                return OperationResult.Success();
            }
            finally
            {
                await _ldapProvider.DisconnectAsync(connection, connector);
            }
        }

        /// <summary>
        /// Authenticate user by credential
        /// </summary>
        /// <param name="connector">AD connector to import from.</param>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <param name="cToken">A token to stop asynchronous operation</param>
        /// <returns>A result indicating the outcome of the operation.</returns>
        public async Task<IOperationResult<LdapAuth>> AuthenticateAsync(LdapUserConnector connector,
            string userName, string password, CancellationToken cToken = default)
        {
            using var scopeBegin = _logger.BeginScope(new Dictionary<string, object>
            {
                ["ConnectorId"] = connector.Connector.Id,
                ["ConnectorName"] = connector.Connector.Name,
                ["Server"] = connector.Server,
                ["Domain"] = connector.Domain,
                ["UserFilter"] = connector.Query,
                ["GroupFilter"] = connector.UserGroupQuery
            });

            _logger.LogInformation("Authentication request received for user: {userName}", userName);

            // This bind uses the connector's service credentials only to search for the user; the
            // user's own password is checked later by a separate bind.
            var connectionResult = await ExecuteSafelyAsync(() =>
            { return _ldapProvider.ConnectAndBindAsync(connector, cToken); });

            if (connectionResult.IsFailure)
            {
                return OperationResult.Error<LdapAuth>(connectionResult.Exception);
            }

            using var connection = connectionResult.Value;
            try
            {
                var userSearchResult = await ExecuteSafelyAsync(() => FindUserByName(connection, connector, userName, cToken));
                _logger.LogInformation("LDAP response: user {Found}", !userSearchResult.IsFailure && userSearchResult.Value != null ? "found" : "not found");

                if (userSearchResult.IsFailure)
                {
                    return OperationResult.Error<LdapAuth>(userSearchResult.Exception);
                }

                var userEntry = userSearchResult.Value;
                if (userEntry is null)
                {
                    // A user missing from the directory and, further down, a rejected password
                    // both produce NotFound, so callers cannot tell the two apart.
                    return OperationResult.NotFound<LdapAuth>(null);
                }

                // Active Directory connectors bind with the name as typed; other connectors bind
                // with the DN of the entry found above. For example, 'jdoe' on a non-AD connector
                // binds as something like CN=jdoe,OU=Staff,DC=example,DC=org.
                string userLogin = connector.IsActiveDirectory ? userName : userEntry.DistinguishedName;
                var authResult = await ExecuteSafelyAsync(() => AuthenticateUserAsync(connector, userLogin, password, cToken));

                if (authResult.IsFailure || !authResult.Value)
                {
                    _logger.LogError(authResult.Exception, "LDAP authentication failed for user: {UserName}", userName);
                    return OperationResult.NotFound<LdapAuth>(null);
                }

                // After successful authentication, get the SID and other data of the user from the entry already in your hand.
                string providerKey = GetUserSid(userEntry, connector);
                // userEntry is known to be non-null here, so GetUserInfoForAuth builds the user
                // data from the same entry; its providerKey equals the SID already computed above.
                var userInfo = await GetUserInfoForAuth(connector, userEntry);

                var ldapAuth = new LdapAuth
                {
                    Authenticated = true,
                    ProviderKey = providerKey,
                    ConnectorId = connector.Connector.Id,
                    UserData = userInfo.userData
                };

                return OperationResult.Success(ldapAuth);
            }
            finally
            {
                // Disconnects the service connection even when a return inside the try leaves
                // early; the using then disposes it at method exit.
                await _ldapProvider.DisconnectAsync(connection, connector);
            }
        }

        /// <summary>
        /// Authenticate user by credential from a collection of connectors
        /// </summary>
        /// <param name="connectors">AD connectors collection to search and authenticate from.</param>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <param name="cToken">A token to stop asynchronous operation</param>
        /// <returns>A result indicating the outcome of the operation.</returns>
        /// <remarks>
        /// Connectors are tried in order; if a user is not found, fails authentication
        /// or an error occurs, the next connector is tried.
        /// </remarks>
        public async Task<IOperationResult<LdapAuth>> LazyAuthenticateAsync(IEnumerable<LdapUserConnector> connectors,
            string userName, string password, CancellationToken cToken = default)
        {
            // Materialized once so the emptiness check, the logged count and the loop all see the
            // same connectors.
            var connectorsList = connectors.ToList();

            if (!connectorsList.Any())
            {
                _logger.LogWarning("No connectors provided for lazy authentication");
                return OperationResult.NotFound<LdapAuth>(null);
            }

            _logger.LogInformation("Lazy authentication: User={UserName}, Connectors={Count}", userName, connectorsList.Count);

            foreach (var connector in connectorsList)
            {
                using var scopeBegin = _logger.BeginScope(new Dictionary<string, object>
                {
                    ["ConnectorId"] = connector.Connector.Id,
                    ["ConnectorName"] = connector.Connector.Name,
                    ["Server"] = connector.Server,
                    ["Domain"] = connector.Domain,
                    ["UserFilter"] = connector.Query,
                    ["GroupFilter"] = connector.UserGroupQuery
                });
                // Every non-success outcome moves on to the next connector; the first Success
                // wins, and later connectors are never contacted.
                try
                {
                    var result = await TryAuthenticateWithConnectorAsync(connector, userName, password, cToken);
                    if (result.Status == StatusOperation.Success)
                    {
                        _logger.LogInformation(
                            "User {UserName} successfully authenticated via connector {ConnectorName}",
                            userName, connector.Connector.Name);
                        return result;
                    }

                    // A wrong password also comes back as NotFound from
                    // TryAuthenticateWithConnectorAsync, so the same credentials are then tried
                    // against the next connector.
                    if (result.Status == StatusOperation.NotFound)
                    {
                        _logger.LogInformation(
                            "User {UserName} not found in connector {ConnectorName}, trying next connector...",
                            userName, connector.Connector.Name);
                        continue;
                    }

                    // Other statuses, such as Error from a failed bind or search, are logged as
                    // warnings and also fall through to the next connector.
                    _logger.LogWarning(
                        "Error authenticating user {UserName} via connector {ConnectorName}: {Error}. Trying next connector...",
                        userName, connector.Connector.Name, result.Exception.Message);
                    continue;
                }
                catch (Exception ex)
                {
                    // Exceptions escaping TryAuthenticateWithConnectorAsync are logged and treated
                    // like any other failure, so one broken connector does not end the search.
                    _logger.LogWarning(ex,
                        "Exception occurred while authenticating user {UserName} via connector {ConnectorName}. Trying next connector...",
                        userName, connector.Connector.Name);
                    continue;
                }
            }

            _logger.LogInformation(
                "User {UserName} not found in any of the provided connectors", userName);
            // Reached when the list is exhausted without a Success, whatever mix of NotFound and
            // errors occurred on the way.
            return OperationResult.NotFound<LdapAuth>(null);
        }

        /// <summary>
        /// Find a Kerberos user in a collection of connectors
        /// </summary>
        /// <param name="connectors">AD connectors collection to search in.</param>
        /// <param name="userName">User name</param>
        /// <param name="cToken">A token to stop asynchronous operation</param>
        /// <returns>A result indicating the outcome of the operation.</returns>
        public async Task<IOperationResult<LdapAuth>> LazyAuthenticateKerberosUserAsync(IEnumerable<LdapUserConnector> connectors,
            string userName, CancellationToken cToken = default)
        {
            var connectorsList = connectors.ToList();

            if (!connectorsList.Any())
            {
                _logger.LogWarning("No connectors provided for Kerberos authentication");
                return OperationResult.NotFound<LdapAuth>(null);
            }

            _logger.LogInformation("Kerberos auth: userName='{userName}''", userName);

            foreach (var connector in connectorsList)
            {
                // This scope logs BindType instead of the query filters that the password path
                // logs.
                using var scopeBegin = _logger.BeginScope(new Dictionary<string, object>
                {
                    ["ConnectorId"] = connector.Connector.Id,
                    ["ConnectorName"] = connector.Connector.Name,
                    ["Server"] = connector.Server,
                    ["Domain"] = connector.Domain,
                    ["BindType"] = connector.BindType
                });

                // No password is checked: a Success only means the user entry was found through
                // the connector's own bind, so establishing the user's identity is left to the
                // caller.
                var result = await TryKerberosAuthWithConnectorAsync(connector, userName, cToken);
                if (result.Status == StatusOperation.Success)
                {
                    _logger.LogInformation(
                        "User {UserName} successfully authenticated via Kerberos in connector {ConnectorName}",
                        userName, connector.Connector.Name);
                    return result;
                }

                if (result.Status == StatusOperation.NotFound)
                {
                    _logger.LogInformation(
                        "User {UserName} not found in Kerberos connector {ConnectorName}, trying next connector...",
                        userName, connector.Connector.Name);
                    continue;
                }

                // Errors are logged at information level and skipped in the same way as NotFound.
                if (result.Status == StatusOperation.Error)
                {
                    _logger.LogInformation(
                        "Exception when trying to find {UserName} in Kerberos connector {ConnectorName}, trying next connector... Exception: {Exception}",
                        userName, connector.Connector.Name, result.Exception.Message);
                    continue;
                }

                // Any status other than Success, NotFound or Error is returned to the caller at
                // once, ending the loop.
                return result;
            }

            _logger.LogInformation(
                "User {UserName} not found in any of the provided Kerberos connectors", userName);
            return OperationResult.NotFound<LdapAuth>(null);
        }

        #region Private methods

        /// <summary>
        /// Load all users with their groups from LDAP - works for both scenarios
        /// </summary>
        private Task<(List<ActiveDirectoryUserData>, HashSet<string>)> LoadUsersWithGroups(DirectoryConnection connection,
            LdapUserConnector connector, CancellationToken cToken)
        {
            // users and userGroupDns are returned together; userGroupDns is the case-insensitive
            // union of every loaded user's group DNs and later drives LoadUserGroupsOnlyAsync.
            var users = new List<ActiveDirectoryUserData>();
            var userGroupDns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Objects for pagination
            var allResponses = new List<SearchResponse>();

            // DetectQueryKind decides whether connector.Query selects users or groups by looking
            // at the first entry it matches; an empty Query counts as users without any search.
            var queryKind = DetectQueryKind(connection, connector, cToken);

            // Unknown (no match, or a first entry that is neither user nor group) returns empty
            // results instead of failing, so the import records this connector with no users.
            if (queryKind == LdapQueryKind.Unknown)
            {
                return Task.FromResult((users, userGroupDns));
            }

            // In the groups case Query names the groups whose members are imported. All matching
            // group DNs are loaded and split into batches of GROUP_BATCH_SIZE, and each batch
            // becomes one memberOf OR filter; for example, 1,200 groups give three searches with
            // 500, 500 and 200 terms.
            if (queryKind == LdapQueryKind.Groups)
            {
                var groupBatches = Batch(GetGroupsFromConnectorQuery(connection, connector, cToken), GROUP_BATCH_SIZE);

                foreach (var groupsPortion in groupBatches)
                {
                    // No user names are passed, so the filter selects every enabled user object in
                    // the batch's groups; nested membership is matched only when
                    // LdapMatchingRuleInChain is set.
                    var userFilter = BuildUsersByMemberOfFilter(connector, groupsPortion, null, _settings.LdapMatchingRuleInChain);
                    var searchRequest = new PaginationSearchRequest
                    {
                        Connection = connection,
                        SearchBase = connector.SearchBase,
                        Filter = userFilter,
                        PageSize = 100,
                        PageCount = null,
                        SearchSizeLimit = 0
                    };

                    allResponses.AddRange(_ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken));
                }
            }
            else
            {
                // Prepare search query with pagination (one query for all users)
                var userFilter = BuildUserFilter(connector);
                _logger.LogInformation("LDAP user filter (effective): {Filter}", userFilter);

                var searchRequest = new PaginationSearchRequest
                {
                    Connection = connection,
                    SearchBase = connector.SearchBase,
                    Filter = userFilter,
                    PageSize = 100,
                    PageCount = null,
                    SearchSizeLimit = 0
                };

                allResponses.AddRange(_ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken));
            }

            // Attribute names come from the connector's mapping, so the same code reads schemas
            // that name the account, SID, membership, mail and display-name attributes
            // differently.
            var userNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
            var userSidKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
            var groupMembershipKey = connector.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
            var mailKey = connector.GetEntryAttribute(EntryAttributeKeyType.Mail);
            var displayNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.DisplayName);

            foreach (var response in allResponses)
            {
                foreach (SearchResultEntry entry in response.Entries)
                {
                    // A search can return entries of other classes, for example when a custom
                    // Query matches non-person objects; only entries whose objectclass includes
                    // the mapped person value become users.
                    if (!IsUser(entry, connector))
                    {
                        continue;
                    }

                    // The account name is read with GetValue while mail and display name use
                    // TryGetValue, and the display name falls back to the account name when the
                    // entry has none.
                    string userName = entry.Attributes.GetValue<string>(userNameKey);
                    string email = entry.Attributes.TryGetValue<string>(mailKey);
                    string displayName = entry.Attributes.TryGetValue<string>(displayNameKey) ?? userName;
                    string sid = entry.Attributes.GetUserSid(userSidKey);

                    // Get user groups
                    var userGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Users without the membership attribute keep an empty group set and add
                    // nothing to userGroupDns.
                    if (entry.Attributes.Contains(groupMembershipKey))
                    {
                        var groupDns = entry.Attributes[groupMembershipKey].GetValues(typeof(string)).Cast<string>();

                        userGroupDns.AddRange(groupDns); // add to the overall group for loading
                        userGroups.AddRange(groupDns);
                    }

                    // Create AD compatible user model
                    var activeDirectoryUser = new ActiveDirectoryUserData
                    {
                        Name = userName,
                        DisplayName = displayName,
                        Email = email,
                        Sid = sid,
                        DistinguishedName = entry.DistinguishedName,
                        SAmAccountName = userName,
                        Groups = userGroups
                    };

                    users.Add(activeDirectoryUser);
                }
            }

            // Each user is logged at information level with its full group list, so log volume
            // grows with users times groups.
            _logger.LogInformation("Received users:");
            foreach (var u in users)
            {
                _logger.LogInformation("User: {User}; Groups: {GroupCount}; Group list: {Groups}",
                    u.SAmAccountName, u.Groups.Count(), string.Join(", ", u.Groups));
            }
            // The work is synchronous; Task.FromResult lets the method fit ExecuteSafelyAsync,
            // which still catches exceptions here because it invokes the delegate inside its try.
            return Task.FromResult((users, userGroupDns));
        }

        /// <summary>
        /// Builds the user filter for the users path. A non-empty Query replaces the objectClass
        /// condition entirely, and DISABLED_FILTER is ANDed in either way. Example: Query
        /// 'department=IT' becomes '(&amp;(department=IT)' followed by DISABLED_FILTER and ')'.
        /// </summary>
        private static string BuildUserFilter(LdapUserConnector connector)
        {
            string objectClassKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
            string userObjectClassValue = connector.GetEntryAttribute(EntryAttributeKeyType.Person);

            // If query is given, normalize parentheses and add condition for disabled
            if (!string.IsNullOrEmpty(connector.Query))
            {
                string query = connector.Query.Trim();
                // A bare condition such as 'department=IT' gets one pair of parentheses so it can
                // sit inside the AND; a query already starting with '(' is used unchanged.
                if (!query.StartsWith("(", StringComparison.Ordinal))
                {
                    query = $"({query})";
                }

                return $"(&{query}{DISABLED_FILTER})";
            }

            // Default filter
            return $"(&({objectClassKey}={LdapHelper.EscapeLdapString(userObjectClassValue)}){DISABLED_FILTER})";
        }

        /// <summary>
        /// Load groups for users only with batching - works for both scenarios
        /// </summary>
        private async Task<List<ActiveDirectoryGroupData>> LoadUserGroupsOnlyAsync(DirectoryConnection connection,
            LdapUserConnector connector, HashSet<string> userGroupDns, CancellationToken cToken)
        {
            // An empty set returns at once, so no search is sent and BuildUserGroupsFilter never
            // receives an empty batch from this method.
            if (userGroupDns.Count == 0)
            {
                return new List<ActiveDirectoryGroupData>();
            }

            var allGroups = new List<ActiveDirectoryGroupData>();
            int batchIndex = 0;

            // Batch yields only non-empty lists of at most GROUP_BATCH_SIZE DNs. The total logged
            // below is the ceiling of the count over 500; for example, 1,201 DNs give batches 1/3
            // to 3/3 with sizes 500, 500 and 201.
            foreach (var portion in Batch(userGroupDns, GROUP_BATCH_SIZE))
            {
                batchIndex++;
                string filterPortion = BuildUserGroupsFilter(connector, portion);
                _logger.LogInformation(
                    "LDAP user groups filter (batch {Batch}/{TotalBatches}, size={Size}): {Filter}",
                    batchIndex,
                    (int)Math.Ceiling(userGroupDns.Count / 500.0),
                    portion.Count,
                    filterPortion);

                // SearchSizeLimit equals the batch size because each DN equality term can match at
                // most one entry, so a batch never needs more than GROUP_BATCH_SIZE results.
                var searchRequest = new PaginationSearchRequest
                {
                    Connection = connection,
                    SearchBase = connector.SearchBase,
                    Filter = filterPortion,
                    PageSize = 100,
                    PageCount = null,
                    SearchSizeLimit = GROUP_BATCH_SIZE
                };

                var responses = _ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken);

                string objectSidKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
                string nameKey = connector.GetEntryAttribute(EntryAttributeKeyType.Name);

                // Entries whose objectclass lacks the mapped group value are dropped, so a
                // membership DN that points at some other kind of object yields no group.
                var batchGroups = responses
                    .SelectMany(response => response.Entries.Cast<SearchResultEntry>())
                    .Where(entry => IsGroup(entry, connector))
                    .Select(entry => new ActiveDirectoryGroupData
                    {
                        Name = entry.Attributes.GetValue<string>(nameKey),
                        DistinguishedName = entry.DistinguishedName,
                        Sid = LdapHelper.GetSidFromAttributeEntry(entry.Attributes.GetValue(objectSidKey)),
                    })
                    .ToList();

                allGroups.AddRange(batchGroups);
                _logger.LogInformation("Groups received in batch {Batch}: {Count}", batchIndex, batchGroups.Count);
            }

            _logger.LogInformation("Total groups received: {Count}", allGroups.Count);
            // Task.FromResult only wraps the list already built; the method does no awaited I/O of
            // its own.
            return await Task.FromResult(allGroups);
        }

        /// <summary>
        /// Builds an AND of three parts: the mapped group objectClass term, the normalized
        /// UserGroupQuery (left out when blank), and the DN condition. With two DNs and no group
        /// query the shape is '(&amp;(&lt;class key&gt;=&lt;group
        /// value&gt;)(|(distinguishedName=CN=A,DC=x)(distinguishedName=CN=B,DC=x)))'.
        /// </summary>
        private static string BuildUserGroupsFilter(LdapUserConnector connector, IEnumerable<string> userGroupDnsPortion)
        {
            string objectClassKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
            string groupObjectClassValue = connector.GetEntryAttribute(EntryAttributeKeyType.Group);

            string groupObjectClassFilter = $"({objectClassKey}={LdapHelper.EscapeLdapString(groupObjectClassValue)})";
            string groupQueryFilter = NormalizeAndWrapFilter(connector.UserGroupQuery);

            var list = userGroupDnsPortion.ToList();

            string distinctNameFilter;
            if (list.Count == 1)
            {
                // DN values go through EscapeForLdapFilterValue, so parentheses, asterisks and
                // backslashes in a DN are sent as literal characters rather than filter syntax;
                // the attribute name distinguishedName is fixed here rather than taken from the
                // mapping.
                string escapedValue = EscapeForLdapFilterValue(list[0]);
                distinctNameFilter = $"(distinguishedName={escapedValue})";
            }
            else if (list.Count == 0)
            {
                // Contract protection
                distinctNameFilter = "(distinguishedName=*)";
            }
            else
            {
                string orInner = string.Join("", list.Select(dn =>
                {
                    string escaped = EscapeForLdapFilterValue(dn);
                    return $"(distinguishedName={escaped})";
                }));
                distinctNameFilter = $"(|{orInner})";
            }
            return $"(&{groupObjectClassFilter}{groupQueryFilter}{distinctNameFilter})";
        }

        /// <summary>
        /// Load only specific users and their groups
        /// </summary>
        private Task<(List<ActiveDirectoryUserData>, HashSet<string>)> LoadSpecificUsersWithGroups(DirectoryConnection connection,
            LdapUserConnector connector, HashSet<string> targetUserNames, CancellationToken cToken)
        {
            var users = new List<ActiveDirectoryUserData>();
            var userGroupDns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Uses the same query-kind detection as the full import, so the selected users must
            // also satisfy the connector's Query or belong to its queried groups.
            var queryKind = DetectQueryKind(connection, connector, cToken);

            if (queryKind == LdapQueryKind.Unknown)
            {
                return Task.FromResult((users, userGroupDns));
            }

            string filter;
            // In the groups path every group DN goes into one memberOf OR filter without batching,
            // combined with the OR of the target names.
            if (queryKind == LdapQueryKind.Groups)
            {
                var groupsDnSet = GetGroupsFromConnectorQuery(connection, connector, cToken);
                filter = BuildUsersByMemberOfFilter(connector, groupsDnSet, targetUserNames, _settings.LdapMatchingRuleInChain);
            }
            else
            {
                // Build filter for only specific users
                filter = BuildSpecificUsersFilter(connector, targetUserNames);
            }
            _logger.LogInformation("LDAP specific users effective filter: {Filter}", filter);

            var searchRequest = new PaginationSearchRequest
            {
                Connection = connection,
                SearchBase = connector.SearchBase,
                Filter = filter,
                PageSize = 100,
                PageCount = null,
                SearchSizeLimit = 0
            };

            // One paged search returns every selected user; entries are mapped to DTOs in the same
            // way as in LoadUsersWithGroups.
            var responses = _ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken);

            var userNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
            var userSidKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
            var groupMembershipKey = connector.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
            var mailKey = connector.GetEntryAttribute(EntryAttributeKeyType.Mail);
            var displayNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.DisplayName);

            foreach (var response in responses)
            {
                foreach (SearchResultEntry entry in response.Entries)
                {
                    if (!IsUser(entry, connector))
                    {
                        continue;
                    }

                    string userName = entry.Attributes.GetValue<string>(userNameKey);
                    string email = entry.Attributes.TryGetValue<string>(mailKey);
                    string displayName = entry.Attributes.TryGetValue<string>(displayNameKey) ?? userName;
                    string sid = entry.Attributes.GetUserSid(userSidKey);

                    // Retrieve groups
                    var userGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    if (entry.Attributes.Contains(groupMembershipKey))
                    {
                        var groupDns = entry.Attributes[groupMembershipKey].GetValues(typeof(string)).Cast<string>();

                        // Only the selected users' group DNs are collected, so the later group
                        // load is limited to their groups.
                        userGroupDns.AddRange(groupDns);
                        userGroups.AddRange(groupDns);
                    }

                    var activeDirectoryUser = new ActiveDirectoryUserData
                    {
                        Name = userName,
                        DisplayName = displayName,
                        Email = email,
                        Sid = sid,
                        DistinguishedName = entry.DistinguishedName,
                        SAmAccountName = userName,
                        Groups = userGroups
                    };

                    users.Add(activeDirectoryUser);
                }
            }

            _logger.LogInformation("Received users:");
            foreach (var u in users)
            {
                _logger.LogInformation("User: {User}; Groups: {GroupCount}; Group list: {Groups}",
                    u.SAmAccountName, u.Groups.Count(), string.Join(", ", u.Groups));
            }
            return Task.FromResult((users, userGroupDns));
        }

        /// <summary>
        /// Build filter for specific users
        /// </summary>
        private static string BuildSpecificUsersFilter(LdapUserConnector connector, HashSet<string> targetUserNames)
        {
            // Base filter for users
            string baseUserFilter = BuildUserFilter(connector);

            // Add filtering by specific user names
            string sAMKey = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
            // Each name becomes its own equality term on the mapped account attribute, escaped by
            // LdapHelper; the terms are ORed, then ANDed with the full user filter. Example for
            // {alice, bob}: '(&' + user filter + '(|(<name key>=alice)(<name key>=bob)))'.
            string userNamesFilter = string.Join("", targetUserNames.Select(userName =>
                $"({sAMKey}={LdapHelper.EscapeLdapString(userName)})"));

            return $"(&{baseUserFilter}(|{userNamesFilter}))";
        }

        /// <summary>
        /// Check user
        /// </summary>
        private Task<bool> CheckUsersExist(DirectoryConnection connection, LdapUserConnector connector,
            CancellationToken cToken)
        {
            // The check only needs the query kind: Groups and Users both mean Query matched an
            // entry of a recognised class, while Unknown means no entry or an unrecognised one.
            var queryKind = DetectQueryKind(connection, connector, cToken);

            switch (queryKind)
            {
                case LdapQueryKind.Unknown:
                    _logger.LogInformation("LDAP connection check failed on filter: {Filter}",
                        connector.Query);
                    return Task.FromResult(false);
                case LdapQueryKind.Groups:
                case LdapQueryKind.Users:
                    _logger.LogInformation("LDAP connection check success with filter: {Filter}",
                        connector.Query);
                    return Task.FromResult(true);
            }

            // Reached only if LdapQueryKind holds a value the switch does not handle; that case is
            // treated as a failed check.
            _logger.LogInformation("LDAP connection check failed on filter: {Filter}",
                connector.Query);
            return Task.FromResult(false);
        }

        /// <summary>
        /// Check groups
        /// </summary>
        private Task<bool> CheckGroupsExist(DirectoryConnection connection, LdapUserConnector connector,
            CancellationToken cToken)
        {
            var groupsCheckFilter = BuildGroupsCheckFilter(connector);

            _logger.LogInformation("LDAP connection check - group filter: {Filter}", groupsCheckFilter);

            // One page with one entry is enough, because the check only asks whether any group
            // exists.
            var searchRequest = new PaginationSearchRequest
            {
                Connection = connection,
                SearchBase = connector.SearchBase,
                Filter = groupsCheckFilter,
                PageSize = 1,
                PageCount = 1,
                SearchSizeLimit = 1
            };

            var responses = _ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken);

            // True when the single returned entry carries the mapped group class; an entry of
            // another class, or no entry at all, gives false.
            return Task.FromResult(responses
                .Any(response => response.Entries
                    .Cast<SearchResultEntry>()
                    .Any(entry => IsGroup(entry, connector))
                )
            );
        }

        /// <summary>
        /// Build filter for checking groups
        /// </summary>
        private static string BuildGroupsCheckFilter(LdapUserConnector connector)
        {
            // If query parameters for groups are specified, use them
            if (!string.IsNullOrEmpty(connector.UserGroupQuery))
            {
                // The configured group query is passed to the search exactly as stored, without
                // the parenthesis wrapping that NormalizeAndWrapFilter applies when loading
                // groups.
                return connector.UserGroupQuery;
            }

            // Otherwise use standard group filter
            string groupObjectClassKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
            string groupObjectClassValue = connector.GetEntryAttribute(EntryAttributeKeyType.Group);

            return $"({groupObjectClassKey}={LdapHelper.EscapeLdapString(groupObjectClassValue)})";
        }

        /// <summary>
        /// Find user by username
        /// </summary>
        private Task<SearchResultEntry> FindUserByName(DirectoryConnection connection, LdapUserConnector connector,
            string userName, CancellationToken cToken)
        {
            SearchResultEntry entry = null;

            var queryKind = DetectQueryKind(connection, connector, cToken);

            // An Unknown query kind yields a null entry, which callers report as user not found
            // rather than as an error.
            if (queryKind == LdapQueryKind.Unknown)
            {
                return Task.FromResult(entry);
            }

            string filter;
            if (queryKind == LdapQueryKind.Groups)
            {
                var groupsDnSet = GetGroupsFromConnectorQuery(connection, connector, cToken);
                // The single name is placed in a case-insensitive set so the memberOf builder adds
                // the same name OR clause it uses for lazy imports.
                filter = BuildUsersByMemberOfFilter(connector, groupsDnSet,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase) { userName }, _settings.LdapMatchingRuleInChain);
            }
            else
            {
                // Build filter for searching by specific user (only valid users + specific username)
                filter = BuildSpecificUserFilter(connector, userName);
            }
            _logger.LogInformation("LDAP auth user search effective filter: {Filter}", filter);

            // A size limit of 1 returns at most one entry, so if several entries match the filter
            // only the first one the server sends is considered.
            var searchRequest = new PaginationSearchRequest
            {
                Connection = connection,
                SearchBase = connector.SearchBase,
                Filter = filter,
                PageSize = 1,
                PageCount = 1,
                SearchSizeLimit = 1
            };

            // The IsUser test repeats the class check, so an entry that matched the filter but
            // lacks the person class gives null.
            entry = _ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken)
                .SelectMany(r => r.Entries.Cast<SearchResultEntry>())
                .FirstOrDefault(entry => IsUser(entry, connector));

            return Task.FromResult(entry);
        }

        /// <summary>
        /// Build filter for searching a specific user
        /// </summary>
        private static string BuildSpecificUserFilter(LdapUserConnector connector, string userName)
        {
            // Base filter for users (only valid users)
            string baseUserFilter = BuildUserFilter(connector);

            // Add filtering by specific username
            string sAMKey = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
            // Produces '(&' + user filter + '(<name key>=<escaped name>))', the single-user form
            // of BuildSpecificUsersFilter.
            string userNameFilter = $"({sAMKey}={LdapHelper.EscapeLdapString(userName)})";
            return $"(&{baseUserFilter}{userNameFilter})";
        }

        /// <summary>
        /// Authenticate user by user login (name or DN) and password
        /// </summary>
        private async Task<bool> AuthenticateUserAsync(LdapUserConnector connector,
            string userName, string password, CancellationToken cToken)
        {
            // A simple bind without a password is an unauthenticated bind and proves nothing about the user
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }

            // Create connector for authentication with user credentials
            var userConnector = new LdapUserConnector(
                -1, connector.Connector,
                connector.IsActiveDirectory,
                connector.UseLazyLoad,
                connector.Server,
                connector.Port,
                userName, // Use user as login
                password, // Use user's password
                connector.Domain,
                connector.IsSsl,
                connector.IsTls,
                connector.ProtocolVersion,
                LdapAuthType.Simple, // For authentication always simple
                connector.SearchBase,
                connector.Query,
                connector.UserGroupQuery,
                connector.Timeout,
                connector.EntryAttributes
            );



            // Check if we can establish a connection with user credentials and bind
            var connectionResult = await ExecuteSafelyAsync(() => _ldapProvider.ConnectAndBindAsync(userConnector, cToken));

            // Any bind failure, such as a rejected password or an unreachable server, is reported
            // as false, and the exception itself is discarded.
            if (connectionResult.IsFailure)
            {
                return false;
            }

            var authConnection = connectionResult.Value;
            try
            {
                // If we managed to connect with user credentials, authentication is successful
                await _ldapProvider.DisconnectAsync(authConnection, userConnector);
                // The successful bind is the proof of the password; DisconnectAsync runs before
                // returning, and the finally disposes the connection even if disconnecting throws.
                return true;
            }
            finally
            {
                authConnection?.Dispose();
            }
        }

        /// <summary>
        /// Get user's SID
        /// </summary>
        private static string GetUserSid(SearchResultEntry userEntry, LdapUserConnector connector)
        {
            string userSidKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
            return userEntry.Attributes.GetUserSid(userSidKey);
        }

        /// <summary>
        /// Authenticate user with one connector
        /// </summary>
        private async Task<IOperationResult<LdapAuth>> TryAuthenticateWithConnectorAsync(
            LdapUserConnector connector, string userName, string password, CancellationToken cToken)
        {
            // Same two-bind scheme as AuthenticateAsync: a service bind to locate the user, then a
            // bind as the user to check the password.
            var connectionResult = await ExecuteSafelyAsync(() =>
            { return _ldapProvider.ConnectAndBindAsync(connector, cToken); });

            if (connectionResult.IsFailure)
            {
                return OperationResult.Error<LdapAuth>(connectionResult.Exception);
            }

            using var connection = connectionResult.Value;

            try
            {
                // GetUserDnForLazyAuthAsync fails both on a search error and when no entry
                // matches, so an unknown user returns Error here, not NotFound.
                var userDnResult = await GetUserDnForLazyAuthAsync(connection, connector, userName, cToken);

                _logger.LogInformation("Lazy LDAP response: UserEntry {Found}, UserDn: {UserDn}",
                    !userDnResult.IsFailure ? "found" : "not found", string.IsNullOrEmpty(userDnResult.Value.userDn) ? "<null>" : userDnResult.Value.userDn);

                if (userDnResult.IsFailure)
                {
                    return OperationResult.Error<LdapAuth>(userDnResult.Exception);
                }

                var (userDn, userEntry) = userDnResult.Value;
                // Active Directory connectors bind with the typed name; other connectors bind with
                // the DN from the search.
                string userLogin = connector.IsActiveDirectory ? userName : userDn;
                var authResult = await ExecuteSafelyAsync(() => AuthenticateUserAsync(connector, userLogin, password, cToken));
                
                _logger.LogInformation("Bind result: {BindResult}", authResult.Value);

                if (authResult.IsFailure || !authResult.Value)
                {
                    _logger.LogInformation(
                        "Authentication failed for user {UserName} in connector {ConnectorName}",
                        userName, connector.Connector.Name);
                    // A rejected password returns NotFound, which LazyAuthenticateAsync treats as
                    // a signal to try the next connector.
                    return OperationResult.NotFound<LdapAuth>(null);
                }

                // Here providerKey comes from GetUserInfoForAuth, which takes it from the entry's
                // SID.
                var userInfo = await GetUserInfoForAuth(connector, userEntry);

                var ldapAuth = new LdapAuth
                {
                    Authenticated = true,
                    ProviderKey = userInfo.providerKey,
                    ConnectorId = connector.Connector.Id,
                    UserData = userInfo.userData
                };

                _logger.LogInformation("Lazy authentication succeeded. ProviderKey={ProviderKey}, ConnectorId={ConnectorId}", userInfo.providerKey, connector.Connector.Id);
                return OperationResult.Success(ldapAuth);
            }
            finally
            {
                await _ldapProvider.DisconnectAsync(connection, connector);
            }
        }
        /// <summary>
        /// Get user DN for lazy authentication
        /// </summary>
        private async Task<Result<(string userDn, SearchResultEntry userEntry)>> GetUserDnForLazyAuthAsync(
            DirectoryConnection connection, LdapUserConnector connector, string userName, CancellationToken cToken)
        {
            // Wraps FindUserByName and turns its nullable entry into a Result. The DN is paired
            // with the entry so the caller can both bind with the DN and read attributes without a
            // second search.
            var userSearchResult = await ExecuteSafelyAsync(() => FindUserByName(connection, connector, userName, cToken));

            if (userSearchResult.IsFailure)
            {
                return Result.Failure<(string userDn, SearchResultEntry userEntry)>(userSearchResult.Exception);
            }
            var userEntry = userSearchResult.Value;
            // A missing entry is reported as a Failure, in the same way as a search error.
            if (userEntry == null)
            {
                return Result.Failure<(string userDn, SearchResultEntry userEntry)>(userSearchResult.Exception);
            }
            var userDn = userEntry.DistinguishedName;
            return Result.Success((userDn, userEntry));
        }

        /// <summary>
        /// Get user's info for authentication
        /// </summary>
        private static Task<(string providerKey, ActiveDirectoryUserData userData)> GetUserInfoForAuth(LdapUserConnector connector, SearchResultEntry? userEntry)
        {
            // A null entry gives a pair of nulls; the callers in this class only pass entries they
            // have already checked for null.
            if (userEntry == null)
            {
                return Task.FromResult<(string, ActiveDirectoryUserData)>((null, null));
            }

            string userSidKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
            string samAccountNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
            string mailKey = connector.GetEntryAttribute(EntryAttributeKeyType.Mail);
            string displayNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.DisplayName);

            string userName = userEntry.Attributes.GetValue<string>(samAccountNameKey);
            string email = userEntry.Attributes.TryGetValue<string>(mailKey);
            string displayName = userEntry.Attributes.TryGetValue<string>(displayNameKey) ?? userName;
            string sid = userEntry.Attributes.GetUserSid(userSidKey);

            // Groups are not filled in, and none of FilterUsers' name validation is applied:
            // authentication returns identity attributes only.
            var userData = new ActiveDirectoryUserData
            {
                Name = userName,
                DisplayName = displayName,
                Email = email,
                Sid = sid,
                DistinguishedName = userEntry.DistinguishedName,
                SAmAccountName = userName
            };

            // The SID is returned twice, once as the provider key and once inside the user data.
            return Task.FromResult((sid, userData));
        }

        /// <summary>
        /// Try authenticating user with Kerberos
        /// </summary>
        private async Task<IOperationResult<LdapAuth>> TryKerberosAuthWithConnectorAsync(
            LdapUserConnector connector, string userName, CancellationToken cToken)
        {
            _logger.LogInformation("Start search for User: {userName}", userName);

            var connectionResult = await ExecuteSafelyAsync(() =>
            { return _ldapProvider.ConnectAndBindAsync(connector, cToken); });

            if (connectionResult.IsFailure)
            {
                _logger.LogInformation("Bind with connector credential failed: {error}", connectionResult.Exception.Message);
                return OperationResult.Error<LdapAuth>(connectionResult.Exception);
            }

            using var connection = connectionResult.Value;

            try
            {
                var userSearchResult = await ExecuteSafelyAsync(() =>
                { return FindUserByName(connection, connector, userName, cToken); });
                _logger.LogInformation("Search result: {userSearchResult}", userSearchResult.Value);

                if (userSearchResult.IsFailure)
                {
                    return OperationResult.Error<LdapAuth>(userSearchResult.Exception);
                }

                var userEntry = userSearchResult.Value;
                if (userEntry is null)
                {
                    // The not-found result carries an LdapAuth with Authenticated false, whereas
                    // the password paths return NotFound with a null payload.
                    var result = new LdapAuth { Authenticated = false };

                    return OperationResult.NotFound<LdapAuth>(result);
                }

                var authResult = await GetUserInfoForAuth(connector, userEntry);

                _logger.LogInformation("User info for auth: {userInfo}", authResult.userData);

                var ldapAuth = new LdapAuth
                {
                    Authenticated = true,
                    ProviderKey = authResult.providerKey,
                    ConnectorId = connector.Connector.Id,
                    UserData = authResult.userData
                };

                return OperationResult.Success(ldapAuth);
            }
            finally
            {
                await _ldapProvider.DisconnectAsync(connection, connector);
            }
        }

        private static bool LooksLikeEmail(string value)
        {
            // Relies on the MailAddress constructor throwing on input it cannot parse; any
            // exception, including the one for null, counts as not an email.
            try { _ = new MailAddress(value); return true; }
            catch { return false; }
        }

        /// <summary>
        /// User Validation
        /// </summary>
        private static bool IsValidUserName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;

            name = name.Trim();
            // UserAllowedRegex requires that the name is not all digits, starts with a letter or
            // digit, contains only letters, digits, '-', '_', '.' and '@', and does not end with
            // '-', '_', '.', '=', ',' or a space. Examples: 'j.doe' passes, '12345' fails as all
            // digits, '.jdoe' fails on its first character, 'jdoe.' fails on its last.
            if (!UserAllowedRegex.IsMatch(name)) return false;
            if (name.Contains('@') && !LooksLikeEmail(name)) return false;

            return true;
        }

        /// <summary>
        /// Group Validation
        /// </summary>
        private static bool IsValidGroupName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            name = name.Trim();
            // GroupAllowedRegex has the same start, end and all-digit rules as the user pattern,
            // but also allows '=', ',', space, '!' and '#' inside the name, and not '@'. Examples:
            // 'Sales, EU' passes, 'Sales,' fails on the final comma, and '123' fails as all
            // digits; outer spaces were already trimmed.
            return GroupAllowedRegex.IsMatch(name);
        }

        /// <summary>
        /// Filter users
        /// </summary>
        private List<ActiveDirectoryUserData> FilterUsers(IEnumerable<ActiveDirectoryUserData> users)
        {
            // Returns new user objects instead of changing the input. Users whose unescaped
            // account name fails IsValidUserName are dropped, and each kept user keeps only the
            // group DNs whose first CN passes IsValidGroupName.
            var result = new List<ActiveDirectoryUserData>();
            var droppedUsers = new List<string>();
            var droppedGroups = new List<(string user, string group, string reason)>();

            foreach (var u in users)
            {
                string raw = u.SAmAccountName;
                // Account names may carry LDAP escapes, which are decoded before validation; for
                // example, 'a\2db' becomes 'a-b', which then passes.
                string unesc = UnescapeLdapValue(raw.Trim());

                if (!IsValidUserName(unesc))
                {
                    droppedUsers.Add(raw + " (normalized='" + unesc + "')");
                    continue;
                }

                var keptGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var dn in u.Groups)
                {
                    string firstCnRaw = dn;
                    // Only the first CN of each DN is judged; for example, 'CN=Sales\,
                    // EU,OU=Groups,DC=x' is judged as 'Sales, EU'. The kept value is still the
                    // full original DN, so it can be matched against the loaded groups' DNs.
                    string unesc2 = UnescapeLdapValue(ExtractFirstCnFromDn(firstCnRaw).Trim());

                    if (!IsValidGroupName(unesc2))
                    {
                        droppedGroups.Add((unesc, firstCnRaw, "invalid group name after unescape"));
                        continue;
                    }
                    keptGroups.Add(dn);
                }

                // SAmAccountName is replaced by the unescaped form, while Name keeps the raw value
                // read from the directory.
                result.Add(new ActiveDirectoryUserData
                {
                    Name = u.Name,
                    DisplayName = u.DisplayName,
                    Email = u.Email,
                    Sid = u.Sid,
                    DistinguishedName = u.DistinguishedName,
                    SAmAccountName = unesc,
                    Groups = keptGroups.ToList()
                });
            }

            if (droppedUsers.Count > 0)
            {
                _logger.LogInformation("Users dropped by validation: {Count}. Items: {Items}",
                    droppedUsers.Count, string.Join("; ", droppedUsers));
            }

            foreach (var d in droppedGroups)
            {
                _logger.LogInformation("Group dropped in FilterUsers: User={User}, Group='{Group}', Reason={Reason}",
                    d.user, d.group, d.reason);
            }

            _logger.LogInformation("FilterUsers result: kept={Kept}, droppedUsers={DroppedUsers}, droppedGroups={DroppedGroups}",
                result.Count, droppedUsers.Count, droppedGroups.Count);

            return result;
        }
        /// <summary>
        /// Filter groups
        /// </summary>
        private List<ActiveDirectoryGroupData> FilterGroups(IEnumerable<ActiveDirectoryGroupData> groups,
             IEnumerable<ActiveDirectoryUserData> filteredUsers)
        {
            // The whitelist is every group DN still attached to a kept user, compared ignoring
            // case. A group no kept user belongs to is dropped, for example when its only member
            // failed name validation.
            var whitelist = new HashSet<string>(
                filteredUsers.SelectMany(u => u.Groups).Where(n => !string.IsNullOrWhiteSpace(n)),
                StringComparer.OrdinalIgnoreCase);


            // Keyed by DN ignoring case, so a group that appears twice in the input is exported
            // once, and the first copy wins.
            var output = new Dictionary<string, ActiveDirectoryGroupData>(StringComparer.OrdinalIgnoreCase);

            var drops = new List<(string name, string reason)>();

            foreach (var g in groups)
            {
                string raw = g.Name;
                // Names are checked after trimming and unescaping, and the unescaped form is what
                // the output carries as Name.
                string unesc = UnescapeLdapValue(raw.Trim());

                if (!IsValidGroupName(unesc))
                {
                    drops.Add((raw, "invalid group name after unescape"));
                    continue;
                }

                if (!whitelist.Contains(g.DistinguishedName))
                {
                    drops.Add((unesc, "not referenced by any filtered user"));
                    continue;
                }

                if (!output.ContainsKey(g.DistinguishedName))
                {
                    output[g.DistinguishedName] = new ActiveDirectoryGroupData
                    {
                        Name = unesc,
                        DistinguishedName = g.DistinguishedName,
                        Sid = g.Sid
                    };
                }
            }

            foreach (var d in drops)
            {
                _logger.LogInformation("Group dropped in FilterGroups: Name='{Name}', Reason={Reason}", d.name, d.reason);
            }
            _logger.LogInformation("FilterGroups result: kept={Kept}, dropped={Dropped}", output.Count, drops.Count);

            return output.Values.ToList();
        }


        private static List<ActiveDirectoryUserData> ApplyGroupWhitelistToUsers(IEnumerable<ActiveDirectoryUserData> users, IEnumerable<ActiveDirectoryGroupData> groups)
        {
            // Trims each user's group list to the DNs of groups that survived FilterGroups,
            // removes duplicates ignoring case, and returns copies; a user with no remaining
            // groups is kept with an empty list.
            var allowedGroupnames = new HashSet<string>(
                groups.Select(g => g.DistinguishedName).Where(n => !string.IsNullOrWhiteSpace(n)),
                StringComparer.OrdinalIgnoreCase);

            return [.. users.Select(u => new ActiveDirectoryUserData
            {
                Name = u.Name,
                DisplayName = u.DisplayName,
                Email = u.Email,
                Sid = u.Sid,
                DistinguishedName = u.DistinguishedName,
                SAmAccountName = u.SAmAccountName,
                Groups = u.Groups.Where(g => allowedGroupnames.Contains(g)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            })];
        }

        /// <summary>
        /// Safe execution of an asynchronous method with exception handling.
        /// </summary>
        private static async Task<Result<T>> ExecuteSafelyAsync<T>(Func<Task<T>> action)
        {
            try
            {
                // action() runs inside the try, so exceptions thrown before the first await are
                // caught as well as faulted tasks; cancellation exceptions are also returned as
                // failures rather than rethrown.
                return Result.Success(await action());
            }
            catch (Exception ex)
            {
                return Result.Failure<T>(ex);
            }
        }

        /// <summary>
        /// Check by DTO if the record is a group entry
        /// </summary>
        private static bool IsGroup(SearchResultEntry e, LdapUserConnector connector)
        {
            return IsType(e, connector.GetEntryAttribute(EntryAttributeKeyType.Group));
        }

        /// <summary>
        /// Check by DTO if the record is a user entry
        /// </summary>
        private static bool IsUser(SearchResultEntry e, LdapUserConnector connector)
        {
            return IsType(e, connector.GetEntryAttribute(EntryAttributeKeyType.Person));
        }

        /// <summary>
        /// Universal instance type validation
        /// </summary>
        private static bool IsType(SearchResultEntry e, string expected)
        {
            // The attribute name objectclass is fixed here, while the expected value comes from
            // the connector mapping; a null lookup counts as no match, and values are compared
            // ignoring case, so 'Person' matches a mapped 'person'.
            var objectClasses = e.Attributes["objectclass"];
            if (objectClasses is null)
            {
                return false;
            }

            return objectClasses
                .GetValues(typeof(string))
                .Cast<string>()
                .Any(v => v.Equals(expected, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Extracting and formatting the common name attribute from its distinguished name
        /// </summary>
        private static string ExtractFirstCnFromDn(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn)) return string.Empty;

            // The first 'CN=' anywhere in the string is used, matched ignoring case; a DN without
            // it is returned unchanged and is not unescaped.
            int idx = dn.IndexOf("CN=", StringComparison.OrdinalIgnoreCase);
            if (idx == -1) return dn; // no CN

            int i = idx + 3;
            if (i >= dn.Length) return string.Empty;

            var sb = new StringBuilder();
            // A value in double quotes runs to the closing quote, so commas inside it are kept:
            // 'CN="a,b",OU=x' gives 'a,b'.
            bool isQuoted = dn[i] == '"';
            if (isQuoted) i++;

            while (i < dn.Length)
            {
                char c = dn[i];

                // Escapes are copied together with their backslash, so an escaped comma or plus
                // does not end the value; they are decoded only after the value has been cut out.
                if (c == '\\')
                {
                    if (i + 1 < dn.Length)
                    {
                        sb.Append('\\'); sb.Append(dn[i + 1]);
                        i += 2;
                    }
                    else
                    {
                        sb.Append('\\'); i++;
                    }
                    continue;
                }

                if (isQuoted)
                {
                    if (c == '"') { i++; break; }
                    sb.Append(c);
                    i++;
                }
                else
                {
                    // Outside quotes, an unescaped ',' ends the RDN and a '+' ends this part of a
                    // multi-valued RDN; for example, 'CN=Sales\, EU,OU=x' stops after 'EU' and
                    // yields 'Sales, EU' after unescaping.
                    if (c == '+' || c == ',') break;
                    sb.Append(c);
                    i++;
                }
            }

            string raw = sb.ToString().Trim();
            // The returned value is already unescaped; FilterUsers passes it through
            // UnescapeLdapValue a second time.
            return UnescapeLdapValue(raw);
        }

        /// <summary>
        /// Decoding LDAP screens and hexadecimal values
        /// </summary>
        private static string UnescapeLdapValue(string value)
        {
            // Null or empty input is returned as given.
            if (string.IsNullOrEmpty(value)) return value;

            var sb = new StringBuilder(value.Length);

            bool IsHex(char ch)
            {
                return
                    (ch >= '0' && ch <= '9') ||
                    (ch >= 'A' && ch <= 'F') ||
                    (ch >= 'a' && ch <= 'f');
            }

            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == '\\')
                {
                    // Check for \HH (two hexadecimal characters)
                    if ((i + 2 < value.Length) && IsHex(value[i + 1]) && IsHex(value[i + 2]))
                    {
                        // A backslash followed by two hex digits becomes one char with that byte
                        // value, so '\2c' becomes ','; each escaped byte turns into its own char.
                        string hex = value.Substring(i + 1, 2);
                        byte b = Convert.ToByte(hex, 16);
                        char decoded = (char)b;
                        sb.Append(decoded);
                        i += 2;
                        continue;
                    }

                    // A backslash before one of the listed special characters is dropped and the
                    // character kept, so '\,' becomes ','; any other backslash, including a
                    // trailing one, is copied as is.
                    if (i + 1 < value.Length)
                    {
                        char next = value[i + 1];
                        if (next == '\\' || next == '"' || next == '#' || next == '+' || next == ',' ||
                            next == ';' || next == '<' || next == '=' || next == '>')
                        {
                            sb.Append(next);
                            i++;
                            continue;
                        }
                    }
                }

                sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Wrap an LDAP filter in parentheses if they are missing
        /// </summary>
        private static string NormalizeAndWrapFilter(string filter)
        {
            // Blank input gives an empty string, so the caller's AND simply has no group-query
            // term. 'cn=App*' becomes '(cn=App*)', and '(cn=App*)' is returned trimmed but
            // otherwise unchanged.
            if (string.IsNullOrWhiteSpace(filter))
            {
                return string.Empty;
            }

            string normalized = filter.Trim();
            if (!normalized.StartsWith("(", StringComparison.Ordinal))
            {
                normalized = $"({normalized})";
            }

            return $"{normalized}";
        }

        /// <summary>
        /// Batching an IEnumerable with size control
        /// </summary>
        private static IEnumerable<List<T>> Batch<T>(IEnumerable<T> source, int size)
        {
            // Batch is an iterator, so this exception is raised when enumeration starts, not when
            // Batch is called.
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }

            var bucket = new List<T>(size);
            foreach (var item in source)
            {
                bucket.Add(item);
                if (bucket.Count == size)
                {
                    yield return bucket;
                    // A fresh list is started after each yield, so a batch already handed out is
                    // never changed by later items.
                    bucket = new List<T>(size);
                }
            }

            if (bucket.Count > 0)
            {
                yield return bucket;
            }
        }

        private static string EscapeForLdapFilterValue(string value)
        {
            // Null or empty input becomes an empty string, which the callers place directly after
            // '='.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(value.Length + 8);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    // Each listed character becomes a backslash plus its two-digit hex code, the
                    // escape form of LDAP filter strings. For example, 'CN=R&D (EU),DC=x' becomes
                    // 'CN=R&D \28EU\29,DC=x', and a DN-escaped comma 'A\,B' becomes 'A\5c,B'.
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\\': sb.Append("\\5c"); break;
                    case '\0': sb.Append("\\00"); break;
                    case '/': sb.Append("\\2f"); break; // safety if used in filters
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        private LdapQueryKind DetectQueryKind(DirectoryConnection connection, LdapUserConnector connector, CancellationToken cToken)
        {
            // Если Query пустой — считаем, что пользователи (дефолт) и не тратим времени.
            if (string.IsNullOrWhiteSpace(connector.Query))
            {
                return LdapQueryKind.Users;
            }

            // Сначала проверяем первый объект по Query
            var probe = new PaginationSearchRequest
            {
                Connection = connection,
                SearchBase = connector.SearchBase,
                Filter = connector.Query.Trim(),
                PageSize = 1,
                PageCount = 1,
                SearchSizeLimit = 1
            };

            // The probe uses the raw Query without DISABLED_FILTER or class terms, so a disabled
            // account or any entry type can be the entry that decides the kind.
            var firstEntry = _ldapProvider.ExecutePaginationSearchRequest(probe, cToken)
                .SelectMany(r => r.Entries.Cast<SearchResultEntry>())
                .FirstOrDefault(); // SearchSizeLimit = 1 уже бы остановил, оставили явно

            if (firstEntry == null)
            {
                return LdapQueryKind.Unknown;
            }

            // The person test comes first, so an entry carrying both the mapped person and group
            // classes counts as users; an entry with neither gives Unknown.
            if (IsUser(firstEntry, connector))
            {
                return LdapQueryKind.Users;
            }

            if (IsGroup(firstEntry, connector))
            {
                return LdapQueryKind.Groups;
            }

            return LdapQueryKind.Unknown;
        }

        private HashSet<string> GetGroupsFromConnectorQuery(DirectoryConnection connection, LdapUserConnector connector, CancellationToken cToken)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Unlike the probe, this search reads every page of Query's results; non-group entries
            // among them are ignored, and DNs go into a case-insensitive set, so repeats collapse.
            var searchRequest = new PaginationSearchRequest
            {
                Connection = connection,
                SearchBase = connector.SearchBase,
                Filter = connector.Query.Trim(),
                PageSize = 100,
                PageCount = null,
                SearchSizeLimit = 0
            };


            var groups = _ldapProvider
                .ExecutePaginationSearchRequest(searchRequest, cToken)
                .SelectMany(r => r.Entries.Cast<SearchResultEntry>())
                .ToList();

            foreach (var entry in groups)
            {
                if (IsGroup(entry, connector))
                    result.Add(entry.DistinguishedName);
            }

            return result;
        }

        private string BuildUsersByMemberOfFilter(LdapUserConnector connector, IEnumerable<string> groupDns, HashSet<string>? targetUserNames = null, bool useChain = false)
        {
            // Base filter for users
            string baseUserFilter = BuildPureUserFilter(connector);

            // With useChain, the memberOf term uses the in-chain matching rule, which also matches
            // users in nested groups; without it, only direct membership matches.
            string memberOfAttr = useChain ? $"memberOf:1.2.840.113556.1.4.1941:" : $"memberOf";

            var list = groupDns?.Where(s => !string.IsNullOrWhiteSpace(s))?.ToList() ?? new List<string>();

            string memberOfFilter;
            if (list.Count == 0)
            {
                // With no groups the filter must still select nobody. This literal is not a DN, so
                // no memberOf value equals it, and the search returns no users instead of every
                // enabled user.
                memberOfFilter = "(memberOf=__no_users__)";
            }
            else if (list.Count == 1)
            {
                string escaped = EscapeForLdapFilterValue(list[0]);
                memberOfFilter = $"({memberOfAttr}={escaped})";
            }
            else
            {
                // Example with two groups and useChain false:
                // '(|(memberOf=CN=A,DC=x)(memberOf=CN=B,DC=x))', with each DN escaped for filter
                // use.
                string orInner = string.Join("", list.Select(dn =>
                {
                    string escaped = EscapeForLdapFilterValue(dn);
                    return $"({memberOfAttr}={escaped})";
                }));
                memberOfFilter = $"(|{orInner})";
            }

            // User names filter (optional)
            string userNamesFilter = string.Empty;
            if (targetUserNames is { Count: > 0 })
            {
                string sAM = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
                string namesOr = string.Join("", targetUserNames.Select(n => $"({sAM}={LdapHelper.EscapeLdapString(n)})"));
                userNamesFilter = $"(|{namesOr})";
            }

            // Final shape: '(&' + pure user filter + membership term + optional name OR + ')'.
            return userNamesFilter.Length > 0
                ? $"(&{baseUserFilter}{memberOfFilter}{userNamesFilter})"
                : $"(&{baseUserFilter}{memberOfFilter})";
        }

        /// <summary>
        /// Same as the default branch of BuildUserFilter but ignores Query, which in the groups
        /// path selects groups rather than users.
        /// </summary>
        private static string BuildPureUserFilter(LdapUserConnector connector)
        {
            string objectClassKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
            string userObjectClassValue = connector.GetEntryAttribute(EntryAttributeKeyType.Person);

            return $"(&({objectClassKey}={LdapHelper.EscapeLdapString(userObjectClassValue)}){DISABLED_FILTER})";
        }

        #endregion
    }

}
