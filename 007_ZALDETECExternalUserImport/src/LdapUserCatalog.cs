/*
 * Reads users and groups from LDAP directories through an injected provider and checks connections
 * and user passwords against them. An import can cover everything a connector's filter matches, or
 * only the users whose account names are given. Each import pass connects and binds, then loads
 * users together with the group DNs they list. It then loads only those groups in batches of DNs,
 * validates user and group names, drops groups that no kept user references, and trims each user's
 * group list to the kept groups. Authentication binds with the connector's own credentials to find
 * the user entry, then binds again as that user; the lazy and Kerberos variants try connectors in
 * order and return the first success. Steps run through a wrapper that turns exceptions into
 * failed results, so a failed bind skips a connector instead of throwing.
 */
#nullable enable
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.Enums;
using ZALDETEC.ExternalUserImport.Exceptions;
using ZALDETEC.ExternalUserImport.Extensions;
using ZALDETEC.ExternalUserImport.Helpers;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;

namespace ZALDETEC.ExternalUserImport;

/// <summary>
/// Apart from the injected services and the settings read in the constructor, it keeps no state
/// between calls. Each public operation opens its own connection for each connector it touches and
/// disconnects it before moving on or returning.
/// </summary>
public sealed class LdapUserCatalog : ILdapUserCatalog
{
    // Регулярное выражение для имен пользователей (обычные IDN: буквы/цифры, разделители -_.@, не начинаем и не завершаем спецсимволом, и если содержит '@', то должно соответствовать формату email)
    private static readonly Regex UserAllowedRegex = new Regex(@"^(?!\d+$)(?=[\p{L}\p{Nd}])[\p{L}\p{Nd}\-_.@]*?(?<![-_.=, ])$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // Подходящий regex для имен групп
    private static readonly Regex GroupAllowedRegex = new Regex(@"^(?!\d+$)(?=[\p{L}\p{Nd}])[\p{L}\p{Nd}\-_.=, !#]*?(?<![-_.=, ])$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly ILogger<LdapUserCatalog> _logger;
    private readonly ILdapProvider _ldapProvider;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    private readonly LdapSettings _settings;
    /// <summary>
    /// This is the number of DNs or user names placed in one OR filter per search, and it is also
    /// passed as that search's size limit. The specific-user load uses this constant, not
    /// USER_BATCH_SIZE, for its name batches.
    /// </summary>
    private const int GROUP_BATCH_SIZE = 500;
    private const int USER_BATCH_SIZE = 500;

    public LdapUserCatalog(ILogger<LdapUserCatalog> logger, IOptions<LdapSettings> ldapSettings, ILdapProvider ldapProvider,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
    {
        _logger = logger;
        _ldapProvider = ldapProvider;
        _traceEventsLogger = traceEventsLogger;
        // The options value is read once here, so later changes to the options do not reach this
        // instance.
        _settings = ldapSettings.Value;
    }

    /// <summary>
    /// Runs a full import for each connector. For every connector that binds, it appends one
    /// ImportData entry and its connector id at the same time, so index i of both lists refers to
    /// one connector. A connector whose bind fails is logged and left out of both lists. Every
    /// return statement here is a success result.
    /// </summary>
    public async Task<IOperationResult<CollectionActiveDirectoryImportData>> ImportMultiConnectorsAsync(
        IEnumerable<LdapUserConnector> connectors,
        CancellationToken cToken = default)
    {
        CollectionActiveDirectoryImportData result = new CollectionActiveDirectoryImportData
        {
            ConnectorIds = new List<int>(),
            ImportData = new List<ActiveDirectoryImportData>()
        };

        // Count() walks the sequence once here, and the foreach walks it again, so a lazily
        // produced sequence is enumerated twice.
        _logger.LogInformation("Import for non-lazy connectors started. Connector count: {Count}.",
            connectors.Count());

        foreach (LdapUserConnector connector in connectors)
        {
            // The scope attaches the connector's details to every log entry written during this
            // iteration and closes when the loop body ends.
            using var scope = _logger.BeginScope(new Dictionary<string, object>
            {
                { "ConnectorId", connector.Connector.Id },
                { "ConnectorName", connector.Connector.Name },
                { "Server", connector.Server },
                { "Domain", connector.Domain },
                { "UserFilter", connector.Query },
                { "GroupFilter", connector.UserGroupQuery },
            });

            _logger.LogInformation(
                "Import for connector: ConnectorId={ConnectorId}, ConnectorName={ConnectorName}, Server={Server}, Domain={Domain}, UserFilter={UserFilter} GroupFilter={GroupFilter}",
                connector.Connector.Id, connector.Connector.Name, connector.Server, connector.Domain,
                connector.Query, connector.UserGroupQuery);

            Result<LdapConnection> resultConnection;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Connecting to LDAP-server"))
            {
                resultConnection =
                    await ExecuteSafelyAsync(() => _ldapProvider.ConnectAndBindAsync(connector, cToken));
            }

            if (resultConnection.IsFailure)
            {
                _logger.LogError("Error when bind connector: {Error}", resultConnection.Exception.Message);
                continue;
            }

            // The using declaration disposes the connection when this iteration ends, which is
            // after the explicit DisconnectAsync at the bottom of the loop body.
            using var connection = resultConnection.Value;

            (List<ActiveDirectoryUserData> rawUsers, HashSet<string> userGroupDns) resultData;

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Loading users from LDAP"))
            {
                var resultRawUsers = await ExecuteSafelyAsync(() =>
                    LoadUsersWithGroups(connection, connector, cToken));

                // The tuple holds the users and the case-insensitive union of every group DN they
                // list. That DN set alone decides which groups are fetched next.
                resultData = resultRawUsers.Value;
            }

            List<ActiveDirectoryUserData> rawUsers = resultData.rawUsers;
            var userGroupDns = resultData.userGroupDns;

            _logger.LogInformation("Users received: {Count}", rawUsers.Count);

            List<ActiveDirectoryGroupData> rawGroups;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Loading user groups from LDAP"))
            {
                var resultRawGroups =
                    await ExecuteSafelyAsync(() =>
                        LoadUserGroupsOnlyAsync(connection, connector, userGroupDns, cToken));
                // Only groups referenced by at least one loaded user are requested, so groups with
                // no members in the loaded users never reach the result.
                rawGroups = resultRawGroups.Value;
            }

            _logger.LogInformation("Groups received: {Count}", rawGroups.Count);

            List<ActiveDirectoryUserData> filteredUsers;
            List<ActiveDirectoryGroupData> filteredGroups;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Filtering users and groups"))
            {
                // The order matters: FilterGroups builds its referenced-DN set from the users that
                // survive this call. Groups referenced only by dropped users, or only through
                // group DNs removed here, are therefore discarded.
                filteredUsers = FilterUsers(rawUsers);
                filteredGroups = FilterGroups(rawGroups, filteredUsers);
            }

            // This step needs the final group set. A DN kept on a user but absent from
            // filteredGroups is removed from that user's list, for example a group outside the
            // search base or one excluded by the connector's group query.
            filteredUsers = ApplyGroupWhitelistToUsers(filteredUsers, filteredGroups);

            _logger.LogInformation("Filtered users: {Count}", filteredUsers.Count);
            _logger.LogInformation("Filtered groups: {Count}", filteredGroups.Count);

            // The id and the data are appended together, which keeps the two lists aligned index
            // by index.
            result.ConnectorIds.Add(connector.Connector.Id);
            result.ImportData.Add(new ActiveDirectoryImportData
            {
                ActiveDirectoryImportedGroups = filteredGroups, ActiveDirectoryImportedUsers = filteredUsers
            });

            await _ldapProvider.DisconnectAsync(connection, connector);
        }

        _logger.LogInformation(
            "Users and groups have been successfully uploaded from AD. Connector count: {ConnectorCount}, Total imports: {ImportDataCount}.",
            result.ConnectorIds.Count, result.ImportData.Count);

        return OperationResult.Success(result);
    }

    /// <summary>
    /// Imports only the named users from each connector. An empty name list produces one empty
    /// entry per connector without connecting at all. Otherwise names are matched
    /// case-insensitively. Unlike the full import, a failed user or group load is logged and that
    /// connector is skipped, leaving it out of both lists.
    /// </summary>
    public async Task<IOperationResult<CollectionActiveDirectoryImportData>> ImportMultiLazyConnectorsAsync(
        IEnumerable<LdapUserConnector> connectors,
        IEnumerable<string> userNames, CancellationToken cToken = default)
    {
        CollectionActiveDirectoryImportData result = new CollectionActiveDirectoryImportData
        {
            ConnectorIds = new List<int>(),
            ImportData = new List<ActiveDirectoryImportData>()
        };

        _logger.LogInformation("Manual synchronization for lazy connectors started. Connector count: {Count}",
            connectors.Count());

        // The names are copied into a list so that the emptiness check and the set below read the
        // same items exactly once.
        var userNamesList = userNames.ToList();
        if (!userNamesList.Any())
        {
            // Для ручного обновления нужен список пользователей. Без него ничего не делаем.
            foreach (var connector in connectors)
            {
                result.ConnectorIds.Add(connector.Connector.Id);
                result.ImportData.Add(new ActiveDirectoryImportData
                {
                    ActiveDirectoryImportedGroups = new List<ActiveDirectoryGroupData>(),
                    ActiveDirectoryImportedUsers = new List<ActiveDirectoryUserData>()
                });
            }

            return OperationResult.Success(result);
        }

        // Duplicate names that differ only in case collapse here. For example, ["ivan", "IVAN",
        // "olga"] becomes a set of two names, which also sets the number of batches later.
        var userNameSet = new HashSet<string>(userNamesList, StringComparer.OrdinalIgnoreCase);
        _logger.LogInformation("User names for synchronization: {userNameSet}", userNameSet);

        foreach (LdapUserConnector connector in connectors)
        {
            using var scope = _logger.BeginScope(new Dictionary<string, object>
            {
                { "ConnectorId", connector.Connector.Id },
                { "ConnectorName", connector.Connector.Name },
                { "Server", connector.Server },
                { "Domain", connector.Domain },
                { "UserFilter", connector.Query },
                { "GroupFilter", connector.UserGroupQuery },
            });

            _logger.LogInformation(
                "Import for connector: ConnectorId={ConnectorId}, ConnectorName={ConnectorName}, Server={Server}, Domain={Domain}, UserFilter={UserFilter} GroupFilter={GroupFilter}",
                connector.Connector.Id, connector.Connector.Name, connector.Server, connector.Domain,
                connector.Query, connector.UserGroupQuery);

            Result<LdapConnection> resultConnection;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Connecting to LDAP-server"))
            {
                resultConnection =
                    await ExecuteSafelyAsync(() => _ldapProvider.ConnectAndBindAsync(connector, cToken));
            }

            if (resultConnection.IsFailure)
            {
                _logger.LogError("Error when bind connector: {Error}", resultConnection.Exception.Message);
                continue;
            }

            using var connection = resultConnection.Value;

            Result<(List<ActiveDirectoryUserData> rawUsers, HashSet<string> userGroupDns)> resultUsers;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Loading users from LDAP"))
            {
                resultUsers = await ExecuteSafelyAsync(() =>
                    LoadSpecificUsersWithGroups(connection, connector, userNameSet, cToken));
            }

            if (resultUsers.IsFailure)
            {
                _logger.LogError(resultUsers.Exception, "Error when loading specific users with groups. ConnectorId={ConnectorId}", connector.Connector.Id);
                continue;
            }

            // rawUsers contains only entries that matched both the connector's user filter and one
            // of the requested names.
            var (rawUsers, userGroupDns) = resultUsers.Value;

            _logger.LogInformation("Users received: {Count}", rawUsers.Count);

            Result<List<ActiveDirectoryGroupData>> resultGroups;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Loading user groups from LDAP"))
            {
                resultGroups = await ExecuteSafelyAsync(() =>
                    LoadUserGroupsOnlyAsync(connection, connector, userGroupDns, cToken));
            }

            if (resultGroups.IsFailure)
            {
                _logger.LogError(resultGroups.Exception, "Error when loading user groups. ConnectorId={ConnectorId}", connector.Connector.Id);
                continue;
            }

            var groupsDirect = resultGroups.Value;
            _logger.LogInformation("Groups received: {Count}", groupsDirect.Count);

            List<ActiveDirectoryUserData> filteredUsers;
            List<ActiveDirectoryGroupData> filteredGroups;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Filtering users and groups"))
            {
                filteredUsers = FilterUsers(rawUsers);
                filteredGroups = FilterGroups(groupsDirect, filteredUsers);
            }

            // The same trimming as in the full import: each user keeps only the group DNs that
            // survived FilterGroups.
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
            "Manual synchronization completed. Connector count: {ConnectorCount}, Total imports: {ImportDataCount}",
            result.ConnectorIds.Count, result.ImportData.Count);

        return OperationResult.Success(result);
    }

    /// <summary>
    /// Reports success when the bind works and both probe searches complete without throwing. The
    /// boolean each probe returns is not inspected; only an exception from the bind or from a
    /// search turns into an error result.
    /// </summary>
    public async Task<IOperationResult> CheckConnectionAsync(LdapUserConnector connector,
        CancellationToken cToken = default)
    {
        var resultConnection =
            await ExecuteSafelyAsync(() => _ldapProvider.ConnectAndBindAsync(connector, cToken));
        if (resultConnection.IsFailure)
        {
            return OperationResult.Error(resultConnection.Exception);
        }

        using var connection = resultConnection.Value;

        try
        {
            var resultCheckUsers = await ExecuteSafelyAsync(() => CheckUsersExist(connection, connector, cToken));
            if (resultCheckUsers.IsFailure)
            {
                return OperationResult.Error(resultCheckUsers.Exception);
            }

            var resultCheckGroups = await ExecuteSafelyAsync(() => CheckGroupsExist(connection, connector, cToken));
            if (resultCheckGroups.IsFailure)
            {
                return OperationResult.Error(resultCheckGroups.Exception);
            }

            return OperationResult.Success();
        }
        finally
        {
            // The finally block runs on all three return paths inside the try, so the bound
            // connection is always released before the result goes back.
            await _ldapProvider.DisconnectAsync(connection, connector);
        }
    }

    /// <summary>
    /// First binds with the connector's service credentials and finds the entry whose account-name
    /// attribute equals userName. It then binds a second connection as that user with the given
    /// password. An unknown user and a rejected password both return NotFound, so callers cannot
    /// tell them apart. A failed service bind or user search returns Error.
    /// </summary>
    public async Task<IOperationResult<LdapAuth>> AuthenticateAsync(LdapUserConnector connector, string userName,
        string password,
        CancellationToken cToken = default)
    {
        using var scope = _logger.BeginScope(new Dictionary<string, object>
        {
            { "ConnectorId", connector.Connector.Id },
            { "ConnectorName", connector.Connector.Name },
            { "Server", connector.Server },
            { "Domain", connector.Domain },
            { "UserFilter", connector.Query },
            { "GroupFilter", connector.UserGroupQuery },
        });

        _logger.LogInformation("Authentication request received for user: {userName}", userName);

        var resultConnection = await ExecuteSafelyAsync(() => _ldapProvider.ConnectAndBindAsync(connector, cToken));
        if (resultConnection.IsFailure)
        {
            return OperationResult.Error<LdapAuth>(resultConnection.Exception);
        }

        using var connection = resultConnection.Value;
        try
        {
            var resultLdapUser = await ExecuteSafelyAsync(() => FindUserByName(connection, connector, userName, cToken));
            _logger.LogInformation("LDAP response: user {Found}",
                !resultLdapUser.IsFailure && resultLdapUser.Value != null ? "found" : "not found");

            if (resultLdapUser.IsFailure)
            {
                return OperationResult.Error<LdapAuth>(resultLdapUser.Exception);
            }

            LdapEntryDto? userEntry = resultLdapUser.Value;
            if (userEntry == null)
            {
                // пользователь не найден
                return OperationResult.NotFound<LdapAuth>();
            }

            // For Active Directory connectors the bind login is the name as typed, for example
            // "ivan". For other servers it is the DN of the found entry, for example
            // "CN=ivan,OU=Staff,DC=corp,DC=local".
            string userLogin = connector.IsActiveDirectory
                ? userName
                : userEntry.DistinguishedName;

            var resultAuthenticateUser =
                await ExecuteSafelyAsync(() => AuthenticateUserAsync(connector, userLogin, password, cToken));
            // AuthenticateUserAsync reports a failed bind as false rather than as an exception, so
            // both checks are needed. In the false case the exception passed to the logger is
            // null.
            if (resultAuthenticateUser.IsFailure || resultAuthenticateUser.Value == false)
            {
                _logger.LogError(resultAuthenticateUser.Exception, "LDAP authentication failed for user: {UserName}", userName);
                return OperationResult.NotFound<LdapAuth>();
            }

            // A missing SID or account-name attribute throws here, outside the result wrapper, and
            // the exception propagates to the caller. The finally block still disconnects.
            // GetUserInfoForAuth derives the same SID again, and only its user record is used.
            string providerKey = GetUserSid(userEntry, connector);
            var userInfo = await GetUserInfoForAuth(connector, userEntry);

            LdapAuth auth = new LdapAuth
            {
                Authenticated = true,
                ProviderKey = providerKey,
                ConnectorId = connector.Connector.Id,
                UserData = userInfo.Item2
            };

            return OperationResult.Success(auth);
        }
        finally
        {
            await _ldapProvider.DisconnectAsync(connection, connector);
        }
    }

    /// <summary>
    /// Tries connectors in the given order. The first Success is returned and later connectors are
    /// not contacted. NotFound, error results and thrown exceptions all move on to the next
    /// connector. If none succeeds the result is NotFound, so a wrong password on every connector
    /// looks the same as an unknown user.
    /// </summary>
    public async Task<IOperationResult<LdapAuth>> LazyAuthenticateAsync(IEnumerable<LdapUserConnector> connectors,
        string userName,
        string password, CancellationToken cToken = default)
    {
        var connectorsList = connectors.ToList();
        if (!connectorsList.Any())
        {
            _logger.LogWarning("No connectors provided for lazy authentication");
            return OperationResult.NotFound<LdapAuth>();
        }

        _logger.LogInformation("Lazy authentication: User={UserName}, Connectors={Count}", userName, connectorsList.Count);

        foreach (var connector in connectorsList)
        {
            using var scope = _logger.BeginScope(new Dictionary<string, object>
            {
                { "ConnectorId", connector.Connector.Id },
                { "ConnectorName", connector.Connector.Name },
                { "Server", connector.Server },
                { "Domain", connector.Domain },
                { "UserFilter", connector.Query },
                { "GroupFilter", connector.UserGroupQuery },
            });

            try
            {
                // NotFound from this call can mean either that the user is absent or that the
                // password bind was rejected. In both cases the loop moves on to the next
                // connector.
                var authResult = await TryAuthenticateWithConnectorAsync(connector, userName, password, cToken);

                // Если аутентификация успешна - возвращаем результат
                if (authResult.Status == StatusOperation.Success)
                {
                    _logger.LogInformation(
                        "User {UserName} successfully authenticated via connector {ConnectorName}",
                        userName, connector.Connector.Name);
                    return authResult;
                }

                // Если пользователь не найден в этом коннекторе, пробуем следующий
                if (authResult.Status == StatusOperation.NotFound)
                {
                    _logger.LogInformation(
                        "User {UserName} not found in connector {ConnectorName}, trying next connector...",
                        userName, connector.Connector.Name);
                    continue;
                }

                // Для других ошибок тоже пробуем следующий коннектор
                _logger.LogWarning(
                    "Error authenticating user {UserName} via connector {ConnectorName}: {Error}. Trying next connector...",
                    userName, connector.Connector.Name, authResult.Exception.Message);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Exception occurred while authenticating user {UserName} via connector {ConnectorName}. Trying next connector...",
                    userName, connector.Connector.Name);
            }
        }

        _logger.LogInformation("User {UserName} not found in any of the provided connectors", userName);
        return OperationResult.NotFound<LdapAuth>();
    }

    /// <summary>
    /// Checks no password. A connector accepts the user as soon as its service bind succeeds and
    /// the name is found. Results with the Exception status go on to the next connector, NotFound
    /// does too, and a Success result is returned immediately.
    /// </summary>
    public async Task<IOperationResult<LdapAuth>> LazyAuthenticateKerberosUserAsync(IEnumerable<LdapUserConnector> connectors, string userName, CancellationToken cToken = default)
    {
        var connectorsList = connectors.ToList();
        if (!connectorsList.Any())
        {
            _logger.LogWarning("No connectors provided for Kerberos authentication");
            return OperationResult.NotFound<LdapAuth>();
        }

        _logger.LogInformation("Kerberos auth: userName='{userName}''", userName);

        foreach (var connector in connectorsList)
        {
            using var scope = _logger.BeginScope(new Dictionary<string, object>
            {
                { "ConnectorId", connector.Connector.Id },
                { "ConnectorName", connector.Connector.Name },
                { "Server", connector.Server },
                { "Domain", connector.Domain },
                { "BindType", connector.BindType }
            });

            // Unlike the password variant, no try/catch surrounds this call. An exception thrown
            // outside the inner wrappers, such as a missing SID attribute, leaves the method.
            var authResult = await TryKerberosAuthWithConnectorAsync(connector, userName, cToken);
            if (authResult.Status == StatusOperation.Success)
            {
                _logger.LogInformation("User {UserName} successfully authenticated via Kerberos in connector {ConnectorName}",
                    userName, connector.Connector.Name);
                return authResult;
            }

            if (authResult.Status == StatusOperation.NotFound)
            {
                _logger.LogInformation("User {UserName} not found in Kerberos connector {ConnectorName}, trying next connector...",
                    userName, connector.Connector.Name);
                continue;
            }

            if (authResult.Status == StatusOperation.Exception)
            {
                _logger.LogInformation("Exception when trying to find {UserName} in Kerberos connector {ConnectorName}, trying next connector... Exception: {Exception}",
                    userName, connector.Connector.Name, authResult.Exception.Message);
                continue;
            }

            // Any status other than Success, NotFound or Exception is returned as it is, without
            // trying further connectors.
            return authResult;
        }

        _logger.LogInformation("User {UserName} not found in any of the provided Kerberos connectors", userName);
        return OperationResult.NotFound<LdapAuth>();
    }

    /// <summary>
    /// Pages through the entries matching the connector's user filter, 100 per page, with size
    /// limit 0 and no page count. It keeps entries whose objectClass is user or person. A missing
    /// account name or binary SID throws and ends the whole load, unlike the specific-user load,
    /// which skips such entries. Group DNs are taken unchanged from the membership attribute and
    /// are later compared as whole strings, ignoring case.
    /// </summary>
    private async Task<(List<ActiveDirectoryUserData>, HashSet<string> userGroupDns)> LoadUsersWithGroups(
        DirectoryConnection connection,
        LdapUserConnector connector,
        CancellationToken cToken)
    {
        var users = new List<ActiveDirectoryUserData>();
        var userGroupDns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var filter = BuildUserFilter(connector);
        
        _logger.LogInformation("LDAP user filter: {Filter}", filter);

        var searchRequest = new PaginationSearchRequest
        {
            Connection = connection,
            SearchBase = connector.SearchBase,
            Filter = filter,
            PageSize = 100,
            PageCount = null,
            SearchSizeLimit = 0
        };

        // The search runs synchronously on the calling thread; the method awaits nothing else and
        // wraps its result with Task.FromResult at the end.
        var searchResult = _ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken);

        var userNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var userGroupKey = connector.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var emailKey = connector.GetEntryAttribute(EntryAttributeKeyType.Mail);
        var displayNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.DisplayName);

        foreach (LdapEntryDto entry in searchResult.Entries)
        {
            // A custom connector query replaces the objectClass clause in the filter, so entries
            // other than users can match. This check drops them.
            if (!IsUser(entry))
            {
                continue;
            }

            string userName = entry.GetString(userNameKey) ?? throw new InvalidOperationException(
                $"User entry without {userNameKey}");

            string? email = entry.GetString(emailKey);
            string displayName = entry.GetString(displayNameKey) ?? userName;

            var sidBytes = entry.GetFirstBytes(objectSidKey);
            string sid = sidBytes != null
                ? LdapHelper.ConvertByteToStringSid(sidBytes)
                : throw new InvalidOperationException("User SID is missing");

            HashSet<string> userGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var userGroupsFromEntry = entry.GetStrings(userGroupKey); // DN-группы
            if (userGroupsFromEntry.Count > 0)
            {
                // Adding every user's DNs to one shared case-insensitive set builds the fetch list
                // for LoadUserGroupsOnlyAsync; a DN shared by many users is fetched once.
                userGroupDns.UnionWith(userGroupsFromEntry);
                userGroups.UnionWith(userGroupsFromEntry);
            }

            users.Add(new ActiveDirectoryUserData
            {
                Name = userName,
                DisplayName = displayName,
                Email = email,
                Sid = sid,
                DistinguishedName = entry.DistinguishedName,
                SAmAccountName = userName,
                Groups = userGroups
            });
        }

        _logger.LogInformation("Received users:");
        foreach (var user in users)
        {
            _logger.LogInformation("User: {User}; Groups: {GroupCount}; Group list: {Groups}", 
                user.SAmAccountName, user.Groups.Count(), string.Join(", ", user.Groups));
        }
        

        return await Task.FromResult((users, userGroupDns));
    }

    /// <summary>
    /// Builds an AND of the connector's query, or the mapped object-class clause when no query is
    /// set, with a fixed userAccountControl negation clause. For example, the query
    /// "objectCategory=person" is trimmed, wrapped as "(objectCategory=person)", and joined into
    /// "(&amp;(objectCategory=person)(!(useraccountcontrol:...:=2)))". A query already starting
    /// with "(" is inserted as written, without escaping.
    /// </summary>
    private static string BuildUserFilter(LdapUserConnector connector)
    {
        string userCategoryKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        string userCategory = connector.GetEntryAttribute(EntryAttributeKeyType.Person);
        // This clause is appended to every user search built here, whether or not a custom query
        // is set, so it also applies to connection checks, name lookups and the specific-user
        // import.
        string userNegate = "(!(useraccountcontrol:1.2.840.113556.1.4.803:=2))";

        if (!string.IsNullOrEmpty(connector.Query))
        {
            // Строка подключения задана — приводим к единому виду "(expr)" и
            // НАПРЯМУЮ склеиваем с "(!(userAccountControl:...:=2))" (без дополнительных скобок)
            var expr = connector.Query.Trim();
            if (!expr.StartsWith("(", StringComparison.Ordinal))
            {
                expr = "(" + expr + ")";
            }

            return $"(&{expr}{userNegate})";
        }

        // Строка подключения не задана — оставляем прежнее поведение
        return $"(&({userCategoryKey}={LdapHelper.EscapeLdapString(userCategory)}){userNegate})";
    }

    /// <summary>
    /// Fetches only the groups whose DNs are in userGroupDns, in batches of GROUP_BATCH_SIZE DNs so
    /// each OR filter stays bounded. An empty set returns an empty list without searching. Each
    /// entry must match the group class clause, the connector's group query if set, and one DN in
    /// the batch, so DNs outside the search base or the query are missing from the result. A group
    /// entry without a name or SID throws and aborts the whole load.
    /// </summary>
    private async Task<List<ActiveDirectoryGroupData>> LoadUserGroupsOnlyAsync(
        DirectoryConnection connection, LdapUserConnector connector,
        HashSet<string> userGroupDns,
        CancellationToken cToken)
    {
        if (userGroupDns.Count == 0)
        {
            return new List<ActiveDirectoryGroupData>();
        }

        var result = new List<ActiveDirectoryGroupData>();
        int batchIndex = 0;
        // For example, 1,201 DNs give 1201 / 500 = 2.402, which rounds up to 3 batches of 500, 500
        // and 201. The count only feeds the log messages.
        int totalBatches = (int)Math.Ceiling(userGroupDns.Count / (double)GROUP_BATCH_SIZE);

        foreach (var chunk in Batch(userGroupDns, GROUP_BATCH_SIZE))
        {
            batchIndex++;

            var filter = BuildUserGroupsFilter(connector, chunk);
            _logger.LogInformation("LDAP user groups filter (batch {Batch}/{TotalBatches}, size={Size}): {Filter}",
                batchIndex, totalBatches, chunk.Count, filter);

            var searchRequest = new PaginationSearchRequest
            {
                Connection = connection,
                SearchBase = connector.SearchBase,
                Filter = filter,
                PageSize = 100,
                PageCount = null,
                SearchSizeLimit = GROUP_BATCH_SIZE
            };

            var search = _ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken);
            string objectSidKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
            string nameKey = connector.GetEntryAttribute(EntryAttributeKeyType.Name);

            // IsGroup reads the literal objectClass attribute and the value group, independent of
            // the connector's mapped keys used in the filter, so an entry must pass both checks to
            // be kept.
            var batchGroups = search.Entries
                .Where(IsGroup)
                .Select(entry =>
                {
                    if (!entry.Attributes.TryGetValue(nameKey, out var nameVals) ||
                        nameVals == null ||
                        nameVals.Count <= 0)
                    {
                        throw new DirectoryAttributeNotFoundException(nameKey);
                    }

                    string groupName = nameVals[0];

                    object sidAttr;
                    // The SID comes from the first binary value when one exists, or else from the
                    // first text value. GetSidFromAttributeEntry receives whichever form was
                    // found.
                    if (entry.BinaryAttributes.TryGetValue(objectSidKey, out var sidBin) &&
                        sidBin != null &&
                        sidBin.Count > 0)
                    {
                        sidAttr = sidBin[0];
                    }
                    else if (entry.Attributes.TryGetValue(objectSidKey, out var sidText) &&
                             sidText != null &&
                             sidText.Count > 0)
                    {
                        sidAttr = sidText[0];
                    }
                    else
                    {
                        throw new DirectoryAttributeNotFoundException(objectSidKey);
                    }

                    var sid = LdapHelper.GetSidFromAttributeEntry(sidAttr);

                    return new ActiveDirectoryGroupData
                    {
                        Name = groupName,
                        DistinguishedName = entry.DistinguishedName,
                        Sid = sid
                    };
                })
                .ToList();

            result.AddRange(batchGroups);

            _logger.LogInformation("Groups received in batch {Batch}: {Count}", batchIndex, batchGroups.Count);
        }

        _logger.LogInformation("Total groups received: {Count}", result.Count);
        return await Task.FromResult(result);
    }

    /// <summary>
    /// Builds an AND of the mapped group class clause, the normalized group query (empty when not
    /// set) and a DN match. With two DNs the result looks like
    /// "(&amp;(objectClass=group)(|(distinguishedName=CN=A,DC=x)(distinguishedName=CN=B,DC=x)))". A
    /// single DN skips the OR wrapper. The distinguishedName attribute name is fixed here and not
    /// taken from the connector's mapping.
    /// </summary>
    private static string BuildUserGroupsFilter(LdapUserConnector connector, IEnumerable<string> userGroupDnsPortion)
    {
        string groupCategoryKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        string groupCategory = connector.GetEntryAttribute(EntryAttributeKeyType.Group);
        string userCategory = $"({groupCategoryKey}={LdapHelper.EscapeLdapString(groupCategory)})";

        // Нормализуем пользовательский фильтр групп, если задан
        string userGroupQueryPart = NormalizeAndWrapFilter(connector.UserGroupQuery);

        // Строим OR по distinguishedName для текущей порции DN
        var list = userGroupDnsPortion.ToList();
        string dnPart;
        if (list.Count == 1)
        {
            // DN values are escaped for filter use. For example, "CN=R&D (Lab),DC=x" becomes
            // "CN=R&D \28Lab\29,DC=x", and the DN escape in "CN=Smith\, John" becomes
            // "CN=Smith\5c, John" because the backslash is not followed by two hex digits.
            var escaped = EscapeForLdapFilterValue(list[0]);
            dnPart = "(distinguishedName=" + escaped + ")";
        }
        else if (list.Count == 0)
        {
            // Batch never yields an empty chunk and the group load returns early on an empty set,
            // so the group load never reaches this branch.
            dnPart = "(distinguishedName=*)"; // Редкий случай: пустая порция DN
        }
        else
        {
            var terms = string.Join("",
                list.Select(dn => "(distinguishedName=" + EscapeForLdapFilterValue(dn) + ")"));
            dnPart = "(|" + terms + ")";
        }

        // Требуем, чтобы сущности были объектами category=group И удовлетворяли сегменту пользовательских групп И находились в списке DN групп пользователя
        return $"(&{userCategory}{userGroupQueryPart}{dnPart})";
    }

    /// Загружает из LDAP ТОЛЬКО пользователей из whitelist и их группы
    /// Возвращает: (пользователи из whitelist, DN групп этих пользователей)
    private async Task<(List<ActiveDirectoryUserData>, HashSet<string> userGroupDns)>
        LoadSpecificUsersWithGroups(
            DirectoryConnection connection,
            LdapUserConnector connector,
            HashSet<string> targetUserNames,
            CancellationToken cToken)
    {
        // Differs from the bulk load in several ways. Entries without an account name or binary
        // SID are skipped instead of throwing. There is no IsUser check beyond the filter. Blank
        // membership values are ignored. A blank display name falls back to the account name.
        var users = new List<ActiveDirectoryUserData>();
        var userGroupDns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var userNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var userGroupKey = connector.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var emailKey = connector.GetEntryAttribute(EntryAttributeKeyType.Mail);
        var displayNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.DisplayName);

        // Разбиваем whitelist пользователей на порции в целях оптимального размера запроса
        int batchIndex = 0;
        // User names are batched with the group batch size. For example, 3 names give one batch
        // and 1,000 names give two.
        int totalBatches = (int)Math.Ceiling(targetUserNames.Count / (double)GROUP_BATCH_SIZE);

        foreach (var chunk in Batch(targetUserNames, GROUP_BATCH_SIZE))
        {
            batchIndex++;

            var filter = BuildSpecificUsersFilter(connector, chunk);
            _logger.LogInformation("LDAP specific users filter (batch {Batch}/{TotalBatches}, size={Size}): {Filter}",
                batchIndex, totalBatches, chunk.Count, filter);

            var searchRequest = new PaginationSearchRequest
            {
                Connection = connection,
                SearchBase = connector.SearchBase,
                Filter = filter,
                PageSize = 100,
                PageCount = null,
                SearchSizeLimit = GROUP_BATCH_SIZE
            };

            var searchResult = _ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken);

            foreach (LdapEntryDto entry in searchResult.Entries)
            {
                // Проверяем, есть ли у пользователя нужные атрибуты
                if (!entry.Attributes.TryGetValue(userNameKey, out var userNames) || userNames.Count == 0)
                {
                    continue;
                }

                string userName = userNames[0];

                // Получаем email и displayName
                string? email = null;
                if (entry.Attributes.TryGetValue(emailKey, out var emails) && emails != null && emails.Count > 0)
                {
                    email = emails[0];
                }

                string displayName = userName;
                if (entry.Attributes.TryGetValue(displayNameKey, out var displayNames) &&
                    displayNames != null && displayNames.Count > 0 &&
                    !string.IsNullOrWhiteSpace(displayNames[0]))
                {
                    displayName = displayNames[0];
                }

                // Получаем SID
                if (!entry.BinaryAttributes.TryGetValue(objectSidKey, out var sidBytes) ||
                    sidBytes.Count == 0)
                {
                    continue; // Без SID пользователя пропускаем
                }

                string sid = LdapHelper.ConvertByteToStringSid(sidBytes[0]);

                // Получаем группы
                HashSet<string> userGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (entry.Attributes.TryGetValue(userGroupKey, out var memberOf) &&
                    memberOf != null && memberOf.Count > 0)
                {
                    foreach (var group in memberOf)
                    {
                        if (!string.IsNullOrWhiteSpace(group))
                        {
                            userGroupDns.Add(group);
                            userGroups.Add(group);
                        }
                    }
                }

                // Добавляем пользователя с группами
                users.Add(new ActiveDirectoryUserData
                {
                    Name = userName,
                    DisplayName = displayName,
                    Email = email,
                    Sid = sid,
                    DistinguishedName = entry.DistinguishedName,
                    SAmAccountName = userName,
                    Groups = userGroups
                });
            }

            // The count logged is of raw entries returned by the search, including those skipped
            // above for a missing name or SID.
            _logger.LogInformation("Users received in batch {Batch}: {Count}", batchIndex, searchResult.Entries.Count);
        }

        _logger.LogInformation("Received users:");
        foreach (var user in users)
        {
            _logger.LogInformation("User: {User}; Groups: {GroupCount}; Group list: {Groups}", 
                user.SAmAccountName, user.Groups.Count(), string.Join(", ", user.Groups));
        }
        

        return await Task.FromResult((users, userGroupDns));
    }

    /// <summary>
    /// Joins one equality term per name inside an OR and ANDs it with the full user filter. With
    /// the account-name key sAMAccountName and the names ivan and olga, the result is
    /// "(&amp;(&amp;...)(|(sAMAccountName=ivan)(sAMAccountName=olga)))". A single name still gets
    /// the OR wrapper. Names go through LdapHelper.EscapeLdapString, not EscapeForLdapFilterValue.
    /// </summary>
    private static string BuildSpecificUsersFilter(LdapUserConnector connector, IEnumerable<string> targetUserNames)
    {
        string baseFilter = BuildUserFilter(connector);
        string sAMKey = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);

        // Строим OR по sAMAccountName для текущей порции пользователей
        string userNameFilter =
            string.Join("", targetUserNames.Select(userName => $"({sAMKey}={LdapHelper.EscapeLdapString(userName)})"));

        return $"(&{baseFilter}(|{userNameFilter}))";
    }

    /// Проверяет, что LDAP-фильтр может вернуть хотя бы одну запись
    private async Task<bool> CheckUsersExist(DirectoryConnection connection,
        LdapUserConnector connector,
        CancellationToken cToken)
    {
        // Page size, page count and size limit are all 1, so at most one entry is examined. The
        // result is true only if that entry has objectClass user or person.
        var filter = BuildUserFilter(connector);
        _logger.LogInformation("LDAP connection check - user filter: {Filter}", filter);

        var searchRequest = new PaginationSearchRequest
        {
            Connection = connection,
            SearchBase = connector.SearchBase,
            Filter = filter,
            PageSize = 1,
            PageCount = 1,
            SearchSizeLimit = 1
        };

        var searchResult = _ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken);
        return await Task.FromResult(searchResult.Entries.Any(IsUser));
    }

    /// Проверяет, что информация о группах в LDAP обрабатывается корректно
    private async Task<bool> CheckGroupsExist(DirectoryConnection connection,
        LdapUserConnector connector,
        CancellationToken cToken)
    {
        // Uses the same one-entry limits as the user probe; the result is true only if the single
        // returned entry has objectClass group.
        var filter = BuildGroupsCheckFilter(connector);
        _logger.LogInformation("LDAP connection check - group filter: {Filter}", filter);

        var searchRequest = new PaginationSearchRequest
        {
            Connection = connection,
            SearchBase = connector.SearchBase,
            Filter = filter,
            PageSize = 1,
            PageCount = 1,
            SearchSizeLimit = 1
        };

        var searchResult = _ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken);
        return await Task.FromResult(searchResult.Entries.Any(IsGroup));
    }

    private static string BuildGroupsCheckFilter(LdapUserConnector connector)
    {
        // A configured group query is returned exactly as stored, without the trimming and
        // parenthesising that NormalizeAndWrapFilter applies when the group load filter is built.
        if (!string.IsNullOrEmpty(connector.UserGroupQuery))
        {
            return connector.UserGroupQuery;
        }

        string groupCategoryKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        string groupCategory = connector.GetEntryAttribute(EntryAttributeKeyType.Group);
        return $"({groupCategoryKey}={LdapHelper.EscapeLdapString(groupCategory)})";
    }

    /// Выполняет релевантный поиск пользователя в LDAP (по имени)
    private async Task<LdapEntryDto?> FindUserByName(DirectoryConnection connection,
        LdapUserConnector connector, string userName, CancellationToken cToken)
    {
        // Takes the first returned entry whose objectClass is user or person, or null when there
        // is none. With a size limit of 1, only one entry is ever looked at, and callers treat
        // null as not found.
        var filter = BuildSpecificUserFilter(connector, userName);
        _logger.LogInformation("LDAP auth user search filter: {Filter}", filter);

        var searchRequest = new PaginationSearchRequest
        {
            Connection = connection,
            SearchBase = connector.SearchBase,
            Filter = filter,
            PageSize = 1,
            PageCount = 1,
            SearchSizeLimit = 1
        };

        var result = _ldapProvider.ExecutePaginationSearchRequest(searchRequest, cToken);

        return await Task.FromResult(result.Entries.FirstOrDefault(IsUser));
    }

    /// <summary>
    /// For example, the name ivan gives "(&amp;(&amp;...)(sAMAccountName=ivan))", with the full
    /// user filter in the first slot.
    /// </summary>
    private static string BuildSpecificUserFilter(LdapUserConnector connector, string userName)
    {
        string baseFilter = BuildUserFilter(connector);
        string sAMKey = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        return $"(&{baseFilter}({sAMKey}={LdapHelper.EscapeLdapString(userName)}))";
    }

    /// Пытается выполнить биндинг пользователя для проверки его прав доступа
    private async Task<bool> AuthenticateUserAsync(LdapUserConnector connector, string userDn, string password,
        CancellationToken cToken)
    {
        // Используем эту же строку подключения для аутентификации, ТОЛЬКО другой логин и пароль пользователя
        LdapUserConnector userConnector = new LdapUserConnector(-1, connector.Connector, connector.IsActiveDirectory,
            connector.UseLazyLoad, connector.Server, connector.Port, userDn, password, connector.Domain,
            connector.IsSsl, connector.IsTls, connector.ProtocolVersion, LdapAuthType.Simple, connector.SearchBase,
            connector.Query, connector.UserGroupQuery, connector.Timeout, connector.EntryAttributes);

        // The user connector copies every connection setting from the connector but uses the given
        // login and password and forces a Simple bind. Whether ConnectAndBindAsync succeeds is the
        // entire password check. Any bind failure, including an unreachable server, returns false.
        var resultConnection = await ExecuteSafelyAsync(() => _ldapProvider.ConnectAndBindAsync(userConnector, cToken));
        if (resultConnection.IsFailure)
        {
            return false;
        }

        // The connection exists only to prove that the bind worked, so it is disconnected at once;
        // the using declaration then disposes it when the method returns.
        using var connection = resultConnection.Value;
        await _ldapProvider.DisconnectAsync(connection, userConnector);
        return true;
    }

    /// <summary>
    /// Within this class only AuthenticateAsync calls it. The binary SID is preferred, a non-blank
    /// text SID is accepted as a fallback, and DirectoryAttributeNotFoundException is thrown when
    /// neither exists.
    /// </summary>
    private static string GetUserSid(LdapEntryDto userEntry, LdapUserConnector connector)
    {
        string? objectSidKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        object sidAttribute;

        if (userEntry.BinaryAttributes.TryGetValue(objectSidKey, out var sidBin) &&
            sidBin != null &&
            sidBin.Count > 0)
        {
            sidAttribute = sidBin[0]; 
        }
        else if (userEntry.Attributes.TryGetValue(objectSidKey, out var sidText) &&
                 sidText != null &&
                 sidText.Count > 0 &&
                 !string.IsNullOrWhiteSpace(sidText[0]))
        {
            sidAttribute = sidText[0]; // fallback: некоторые реализации SID отдают как строку S-1-5-21-...
        }
        else
        {
            throw new DirectoryAttributeNotFoundException(objectSidKey);
        }

        return LdapHelper.GetSidFromAttributeEntry(sidAttribute);
    }

    /// <summary>
    /// Returns Error when the service bind or the user lookup fails, NotFound when the user's own
    /// bind is rejected, and otherwise Success with the user's SID as ProviderKey. A user who is
    /// not in the directory comes back from GetUserDnForLazyAuthAsync as a failed lookup, so this
    /// method returns an error result for that case.
    /// </summary>
    private async Task<IOperationResult<LdapAuth>> TryAuthenticateWithConnectorAsync(LdapUserConnector connector,
        string userName, string password, CancellationToken cToken)
    {
        var resultConnection = await ExecuteSafelyAsync(() => _ldapProvider.ConnectAndBindAsync(connector, cToken));
        if (resultConnection.IsFailure)
        {
            return OperationResult.Error<LdapAuth>(resultConnection.Exception);
        }

        using var connection = resultConnection.Value;
        try
        {
            var resultUser = await GetUserDnForLazyAuthAsync(connection, connector, userName, cToken);

            _logger.LogInformation("Lazy LDAP response: UserEntry {Found}, UserDn: {UserDn}", !resultUser.IsFailure ? "found" : "not found", string.IsNullOrEmpty(resultUser.Value.userDn) ? "<null>" : resultUser.Value.userDn);

            if (resultUser.IsFailure)
            {
                return OperationResult.Error<LdapAuth>(resultUser.Exception);
            }

            var (userDn, userEntry) = resultUser.Value;
            // The same login rule as in AuthenticateAsync: Active Directory takes the name as
            // typed, and other servers take the DN of the found entry.
            string userLogin = connector.IsActiveDirectory
                ? userName
                : userDn!;

            var resultAuthenticate = await ExecuteSafelyAsync(() => AuthenticateUserAsync(connector, userLogin, password, cToken));
            _logger.LogInformation("Bind result: {BindResult}", resultAuthenticate.Value);

            if (resultAuthenticate.IsFailure || resultAuthenticate.Value == false)
            {
                _logger.LogInformation(
                    "Authentication failed for user {UserName} in connector {ConnectorName}",
                    userName, connector.Connector.Name);
                return OperationResult.NotFound<LdapAuth>();
            }

            // Получаем SID пользователя
            var userInfo = await GetUserInfoForAuth(connector, userEntry!);
            LdapAuth auth = new LdapAuth
            {
                Authenticated = true,
                ProviderKey = userInfo.Item1,
                ConnectorId = connector.Connector.Id,
                UserData = userInfo.Item2
            };

            _logger.LogInformation(
                "Lazy authentication succeeded. ProviderKey={ProviderKey}, ConnectorId={ConnectorId}",
                auth.ProviderKey, connector.Connector.Id);
            return OperationResult.Success(auth);
        }
        finally
        {
            await _ldapProvider.DisconnectAsync(connection, connector);
        }
    }

    /// <summary>
    /// Wraps FindUserByName and turns both a failed search and an empty search into a failed
    /// result. A success therefore always carries a non-null entry together with its DN.
    /// </summary>
    private async Task<Result<(string userDn, LdapEntryDto userEntry)>> GetUserDnForLazyAuthAsync(DirectoryConnection connection,
        LdapUserConnector connector,
        string userName, CancellationToken cToken)
    {
        var resultResultSearch = await ExecuteSafelyAsync(() => FindUserByName(connection, connector, userName, cToken));
        if (resultResultSearch.IsFailure)
        {
            return Result.Failure<(string userDn, LdapEntryDto userEntry)>(resultResultSearch.Exception);
        }

        var userEntry = resultResultSearch.Value;
        if (userEntry == null)
        {
            return Result.Failure<(string userDn, LdapEntryDto userEntry)>(resultResultSearch.Exception);
        }

        return Result.Success((userEntry.DistinguishedName, userEntry));
    }

    /// <summary>
    /// Builds the SID and a user record from one entry. The account name is required and its
    /// absence throws. Mail is optional. A blank display name falls back to the account name. The
    /// SID is taken from the binary value first, then from a non-blank text value. Groups are left
    /// unset. A null entry returns (null, null), but the shown callers only pass found entries.
    /// </summary>
    private static async Task<(string, ActiveDirectoryUserData)> GetUserInfoForAuth(LdapUserConnector connector,
        LdapEntryDto? userEntry)
    {
        if (userEntry == null)
        {
            return (null, null);
        }

        string sidKey = connector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        string accountKey = connector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        string emailKey = connector.GetEntryAttribute(EntryAttributeKeyType.Mail);
        string displayNameKey = connector.GetEntryAttribute(EntryAttributeKeyType.DisplayName);

        // Получаем имя пользователя
        if (!userEntry.Attributes.TryGetValue(accountKey, out var accountNames) ||
            accountNames.Count == 0)
        {
            throw new DirectoryAttributeNotFoundException(accountKey);
        }

        string userName = accountNames[0];

        // Получаем email (может отсутствовать)
        string? email = null;
        if (userEntry.Attributes.TryGetValue(emailKey, out var emails) &&
            emails != null && emails.Count > 0)
        {
            email = emails[0];
        }

        // Получаем displayName (fallback на userName)
        string displayName = userName;
        if (userEntry.Attributes.TryGetValue(displayNameKey, out var displayNames) &&
            displayNames != null && displayNames.Count > 0 &&
            !string.IsNullOrWhiteSpace(displayNames[0]))
        {
            displayName = displayNames[0];
        }

        object sidAttribute;
        if (userEntry.BinaryAttributes.TryGetValue(sidKey, out var sidBin) &&
            sidBin != null &&
            sidBin.Count > 0)
        {
            sidAttribute = sidBin[0];
        }
        else if (userEntry.Attributes.TryGetValue(sidKey, out var sidText) &&
                 sidText != null &&
                 sidText.Count > 0 &&
                 !string.IsNullOrWhiteSpace(sidText[0]))
        {
            sidAttribute = sidText[0]; // fallback для строкового SID
        }
        else
        {
            throw new DirectoryAttributeNotFoundException(sidKey);
        }

        string sid = LdapHelper.GetSidFromAttributeEntry(sidAttribute);

        ActiveDirectoryUserData userInfo = new ActiveDirectoryUserData
        {
            Name = userName,
            DisplayName = displayName,
            Email = email,
            Sid = sid,
            DistinguishedName = userEntry.DistinguishedName,
            SAmAccountName = userName,
        };
        return await Task.FromResult((sid, userInfo));
    }
    
    /// <summary>
    /// Binds with the connector's credentials and looks the user up by name. A found entry yields
    /// an authenticated result built from its SID and attributes, without any password check.
    /// Search failures return an error result, and the finally block disconnects on every path.
    /// </summary>
    private async Task<IOperationResult<LdapAuth>> TryKerberosAuthWithConnectorAsync(LdapUserConnector connector,
        string userName, CancellationToken cToken)
    {
        // Подключаемся, биндимся и ищем пользователя
        var resultConnection = await ExecuteSafelyAsync(() => _ldapProvider.ConnectAndBindAsync(connector, cToken));
        if (resultConnection.IsFailure)
        {
            return OperationResult.Error<LdapAuth>(resultConnection.Exception);
        }

        using var connection = resultConnection.Value;

        try
        {
            var resultUser = await ExecuteSafelyAsync(() => FindUserByName(connection, connector, userName, cToken));
            if (resultUser.IsFailure)
            {
                return OperationResult.Error<LdapAuth>(resultUser.Exception);
            }

            var userEntryKrb = resultUser.Value;
            if (userEntryKrb == null)
            {
                // An absent user is reported as Success with Authenticated false rather than
                // NotFound, and the result carries no ProviderKey or ConnectorId.
                return OperationResult.Success<LdapAuth>(new LdapAuth { Authenticated = false });
            }

            var userInfoKrb = await GetUserInfoForAuth(connector, userEntryKrb!);
            _logger.LogInformation("User info for auth: {userInfo}", userInfoKrb.Item2);
            
            LdapAuth authResult = new LdapAuth
            {
                Authenticated = true,
                ProviderKey = userInfoKrb.Item1,
                ConnectorId = connector.Connector.Id,
                UserData = userInfoKrb.Item2
            };

            return OperationResult.Success(authResult);
        }
        finally
        { 
            await _ldapProvider.DisconnectAsync(connection, connector); 
        }
    }
    
    // ===== Фильтрация =====
    private static bool LooksLikeEmail(string value)
    {
        // This relies on the System.Net.Mail.MailAddress constructor throwing for a malformed
        // address. The catch accepts every exception type, so null or empty input also gives
        // false. Display-name forms that MailAddress accepts, such as text with spaces or angle
        // brackets, have already been rejected by the user pattern.
        try
        {
            var _ = new System.Net.Mail.MailAddress(value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsValidUserName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        name = name.Trim();
        if (!UserAllowedRegex.IsMatch(name)) return false;
        if (name.Contains('@') && !LooksLikeEmail(name)) return false;
        return true;
    }

    private static bool IsValidGroupName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        name = name.Trim();
        return GroupAllowedRegex.IsMatch(name);
    }

    /// <summary>
    /// Keeps users whose account name is valid after trimming and RFC 4514 unescaping. For each
    /// kept user, it keeps the group DNs whose first CN value is a valid group name. The kept
    /// record stores the unescaped name in SAmAccountName but leaves Name unchanged. Group DNs stay
    /// as the original strings, so they still match the group entries' DistinguishedName later.
    /// Drops are collected during the loop and logged after it.
    /// </summary>
    private List<ActiveDirectoryUserData> FilterUsers(
        IEnumerable<ActiveDirectoryUserData> users)
    {
        var keptUsers = new List<ActiveDirectoryUserData>();

        var droppedUsers = new List<string>();
        var droppedGroups = new List<(string User, string GroupDn, string Reason)>();

        foreach (var u in users)
        {
            var origUser = u.SAmAccountName;
            // For example, "ivan\2epetrov" unescapes to "ivan.petrov", and that value is validated
            // and stored.
            var normalized = UnescapeLdapValue(origUser.Trim());

            if (!IsValidUserName(normalized))
            {
                droppedUsers.Add($"{origUser} (normalized='{normalized}')");
                continue;
            }

            var normalizedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in u.Groups)
            {
                var dn = g; // keep original DN
                // For example, "CN=Sales\, North,OU=Groups" gives the CN "Sales, North", which
                // passes the group pattern. A DN with no CN is validated as a whole string.
                var nCn = UnescapeLdapValue(ExtractFirstCnFromDn(dn).Trim());
                if (!IsValidGroupName(nCn))
                {
                    droppedGroups.Add((normalized, dn, "invalid group name after unescape"));
                    continue;
                }

                normalizedGroups.Add(g);
            }
            keptUsers.Add(new ActiveDirectoryUserData
            {
                Name = u.Name,
                DisplayName = u.DisplayName,
                Email = u.Email,
                Sid = u.Sid,
                DistinguishedName = u.DistinguishedName,
                SAmAccountName = normalized,
                Groups = normalizedGroups.ToList()
            });
        }

        // Подробные логи по отброшенным пользователям
        if (droppedUsers.Count > 0)
        {
            _logger.LogInformation("Users dropped by validation: {Count}. Items: {Items}", droppedUsers.Count,
                string.Join("; ", droppedUsers));
        }

        // Подробные логи по отброшенным группам
        foreach (var it in droppedGroups)
        {
            _logger.LogInformation("Group dropped in FilterUsers: User={User}, Group='{Group}', Reason={Reason}",
                it.User, it.GroupDn, it.Reason);
        }

        _logger.LogInformation("FilterUsers result: kept={Kept}, droppedUsers={DroppedUsers}, droppedGroups={DroppedGroups}",
            keptUsers.Count, droppedUsers.Count, droppedGroups.Count);

        return keptUsers;
    }

    /// <summary>
    /// Keeps a group only if its name is valid after unescaping and its DN appears in at least one
    /// kept user's group list. Among duplicates by DN, compared case-insensitively, the first one
    /// wins. The kept record carries the unescaped name.
    /// </summary>
    private List<ActiveDirectoryGroupData> FilterGroups(
        IEnumerable<ActiveDirectoryGroupData> groups,
        IEnumerable<ActiveDirectoryUserData> filteredUsers)
    {
        // Собираем DN групп, которые реально нужны пользователям, чтобы не тащить "сиротские"
        var referencedGroupDns =
            filteredUsers
                .SelectMany(u => u.Groups)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var grouped = new Dictionary<string, ActiveDirectoryGroupData>(StringComparer.OrdinalIgnoreCase);
        var dropped = new List<(string Name, string Reason)>();

        foreach (var g in groups)
        {
            var originalName = g.Name;
            var n1 = UnescapeLdapValue(originalName.Trim());

            if (!IsValidGroupName(n1))
            {
                dropped.Add((originalName, "invalid group name after unescape"));
                continue;
            }

            // This check uses the DNs kept by FilterUsers, which were validated through the CN
            // parsed from each DN, while the check above validates the entry's own name attribute.
            // A group must pass both.
            if (!referencedGroupDns.Contains(g.DistinguishedName))
            {
                dropped.Add((n1, "not referenced by any filtered user"));
                continue;
            }

            if (!grouped.ContainsKey(g.DistinguishedName))
            {
                grouped[g.DistinguishedName] = new ActiveDirectoryGroupData
                {
                    Name = n1,
                    DistinguishedName = g.DistinguishedName,
                    Sid = g.Sid
                };
            }
        }

        // Подробные логи по отброшенным группам внутри FilterGroups
        foreach (var d in dropped)
        {
            _logger.LogInformation("Group dropped in FilterGroups: Name='{Name}', Reason={Reason}", d.Name, d.Reason);
        }

        _logger.LogInformation("FilterGroups result: kept={Kept}, dropped={Dropped}", grouped.Count, dropped.Count);

        return grouped.Values.ToList();
    }

    /// <summary>
    /// Rebuilds each user with only the group DNs found among the kept groups, compared
    /// case-insensitively and with duplicates removed. Users themselves are never dropped here, so
    /// a user can end up with an empty group list.
    /// </summary>
    private static List<ActiveDirectoryUserData> ApplyGroupWhitelistToUsers(
        IEnumerable<ActiveDirectoryUserData> users,
        IEnumerable<ActiveDirectoryGroupData> groups)
    {
        var allowed = new HashSet<string>(groups.Select(g => g.DistinguishedName).Where(n => !string.IsNullOrWhiteSpace(n)),
            StringComparer.OrdinalIgnoreCase);

        return users.Select(u => new ActiveDirectoryUserData
        {
            Name = u.Name,
            DisplayName = u.DisplayName,
            Email = u.Email,
            Sid = u.Sid,
            DistinguishedName = u.DistinguishedName,
            SAmAccountName = u.SAmAccountName,
            Groups = u.Groups.Where(g => allowed.Contains(g)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        }).ToList();
    }
    
    // ===== Служебные методы =====
    private static async Task<Result<T>> ExecuteSafelyAsync<T>(Func<Task<T>> action)
    {
        // Catches every exception, including any OperationCanceledException from the token, and
        // returns it as a failed Result. Callers must check IsFailure before reading Value.
        try
        {
            return Result.Success(await action.Invoke());
        }
        catch (Exception ex)
        {
            return Result.Failure<T>(ex);
        }
    }

    /// Определяет, является ли запись пользовательской (обходит регистр objectClass и видит params mulitvalue)
    private static bool IsUser(LdapEntryDto e) => e.GetStrings("objectClass")
        .Any(x => x.Equals("user", StringComparison.OrdinalIgnoreCase) ||
                  x.Equals("person", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the value group counts here, compared case-insensitively; unlike IsUser, no second
    /// class name is accepted.
    /// </summary>
    private static bool IsGroup(LdapEntryDto e) => e.GetStrings("objectClass")
        .Any(x => x.Equals("group", StringComparison.OrdinalIgnoreCase));

    private static bool IsType(SearchResultEntry e, string expected)
    {
        var oc = e.Attributes["objectclass"];
        if (oc == null) return false;

        return oc.GetValues(typeof(string)).Cast<string>()
            .Any(v => v.Equals(expected, StringComparison.OrdinalIgnoreCase));
    }

    // Извлекает первый CN из DN (с правильной обработкой экранирования '\,' и кавычек)
    private static string ExtractFirstCnFromDn(string dn)
    {
        if (string.IsNullOrWhiteSpace(dn))
            return string.Empty;

        // The first "CN=" found is used, ignoring case. A DN without one is returned whole, so its
        // full text is then validated as the group name.
        int idx = dn.IndexOf("CN=", StringComparison.OrdinalIgnoreCase);
        if (idx == -1)
            return dn; // нет CN — возвращаем весь DN как есть

        int i = idx + 3; // позиция сразу после "CN="
        if (i >= dn.Length)
            return string.Empty;

        var sb = new StringBuilder();

        // A value that starts with a quote is read up to the closing quote, so commas inside the
        // quotes do not end it. For example, CN="Sales, North",OU=x gives "Sales, North".
        bool inQuotes = dn[i] == '"';
        if (inQuotes)
            i++; // пропустили открывающую кавычку

        while (i < dn.Length)
        {
            char c = dn[i];

            // Обработка экранирования: '\' + любой символ (напр. '\,' -> ',')
            if (c == '\\')
            {
                // The backslash and the escaped character are copied as a pair so that an escaped
                // comma or plus does not end the value. UnescapeLdapValue decodes the pair at the
                // end.
                if (i + 1 < dn.Length)
                {
                    // Сохраняем и backslash, и парный символ — чтобы дальше легально анэскейпнуть
                    sb.Append('\\');
                    sb.Append(dn[i + 1]);
                    i += 2;
                }
                else
                {
                    // одиночный '\' в конце — просто добавим как есть
                    sb.Append('\\');
                    i++;
                }

                continue;
            }

            // Outside quotes, an unescaped comma ends the RDN and a plus ends the first value of a
            // multi-valued RDN. So "CN=A+UID=b,DC=x" yields "A".
            if (inQuotes)
            {
                if (c == '"')
                {
                    i++;
                    break; // конец значения CN в кавычках
                }

                sb.Append(c);
                i++;
                continue;
            }
            else
            {
                // Не внутри кавычек
                if (c == '+' || c == ',')
                    break;

                sb.Append(c);
                i++;
                continue;
            }
        }

        // Whitespace around the collected value is trimmed before unescaping, so "CN= Sales ,DC=x"
        // gives "Sales".
        return UnescapeLdapValue(sb.ToString().Trim());
    }

    // Снимает экранирование по RFC4514 из строки сырого значения RDN (например, из "CN=...").
    private static string UnescapeLdapValue(string value)
    {
        // Проверяет, является ли символ шестнадцатеричным (0-9, A-F, a-f)
        static bool IsHex(char ch) => ch is (>= '0' and <= '9') or (>= 'A' and <= 'F') or (>= 'a' and <= 'f');

        // Decodes \HH to the character with that byte value, and a backslash before one of the
        // listed special characters to that character. Any other backslash, for example one before
        // a space, is kept as it is. For example, "R\26D" becomes "R&D" and "Smith\, John" becomes
        // "Smith, John". Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(value)) return value;

        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '\\')
            {
                // HEX-форма: \HH
                if (i + 2 < value.Length && IsHex(value[i + 1]) && IsHex(value[i + 2]))
                {
                    byte b = Convert.ToByte(new string(new[] { value[i + 1], value[i + 2] }), 16);
                    sb.Append((char)b);
                    i += 2;
                    continue;
                }

                // Одиночное экранирование RFC4514
                if (i + 1 < value.Length)
                {
                    char esc = value[i + 1];
                    switch (esc)
                    {
                        case '"':
                        case '\\':
                        case ',':
                        case '+':
                        case ';':
                        case '<':
                        case '=':
                        case '>':
                        case '#':
                            sb.Append(esc);
                            i++;
                            continue;
                    }
                }
                // неизвестное экранирование: оставляем как есть
            }

            sb.Append(c);
        }

        return sb.ToString();
    }


    // Нормализует и оборачивает фильтр в скобки, если это ещё не явное выражение
    private static string NormalizeAndWrapFilter(string? filter)
    {
        // A blank filter becomes an empty string so it can be concatenated without adding a term.
        // "memberOf=x" becomes "(memberOf=x)", and "(|(a=1)(b=2))" is returned trimmed but
        // otherwise unchanged.
        if (string.IsNullOrWhiteSpace(filter)) return string.Empty;
        var trimmed = filter.Trim();
        if (!trimmed.StartsWith("(", StringComparison.Ordinal))
        {
            trimmed = "(" + trimmed + ")";
        }

        return trimmed;
    }

    // Генерация порций по size элементов
    private static IEnumerable<List<T>> Batch<T>(IEnumerable<T> source, int size)
    {
        // As an iterator, this check runs on the first enumeration rather than at the call. Each
        // full buffer is yielded and then replaced by a new list, so a list that has been handed
        // out is never changed afterwards. A trailing partial buffer is yielded only when it is
        // not empty, so an empty source yields nothing.
        if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
        var buffer = new List<T>(size);
        foreach (var x in source)
        {
            buffer.Add(x);
            if (buffer.Count == size)
            {
                yield return buffer;
                buffer = new List<T>(size);
            }
        }

        if (buffer.Count > 0) yield return buffer;
    }

    /// <summary>
    /// Replaces *, (, ), NUL and / with backslash-hex escapes. A backslash already followed by two
    /// hex digits is passed through, and its two digits are copied unchanged by the default case.
    /// Any other backslash becomes \5c. Null or empty input returns an empty string.
    /// </summary>
    private static string EscapeForLdapFilterValue(string value)
    {
        // Проверка шестнадцатеричного символа для определения экранирования обратным слешем '\'
        static bool IsHexChar(char ch) => ch is (>= '0' and <= '9') or (>= 'A' and <= 'F') or (>= 'a' and <= 'f');

        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var sb = new StringBuilder(value.Length + 8);

        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];

            switch (c)
            {
                case '*':
                    sb.Append(@"\2a");
                    break;
                case '(':
                    sb.Append(@"\28");
                    break;
                case ')':
                    sb.Append(@"\29");
                    break;

                case '\\':
                    // Сохраняем существующие экранированные последовательности \HH
                    if (i + 2 < value.Length && IsHexChar(value[i + 1]) && IsHexChar(value[i + 2]))
                    {
                        sb.Append(c); // оставляем как есть
                    }
                    else
                    {
                        sb.Append(@"\5c");
                    }

                    break;

                case '\0':
                    sb.Append(@"\00");
                    break;

                case '/':
                    sb.Append(@"\2f");
                    break;

                default:
                    sb.Append(c);
                    break;
            }
        }

        return sb.ToString();
    }
}
