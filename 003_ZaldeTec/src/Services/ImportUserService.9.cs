/*
 * Imports users and groups from directory connectors and from an OpenID provider into the identity
 * store. A manual full import runs one caller at a time through a static semaphore. It loads
 * enabled connectors split by their lazy flag, imports each connector's snapshot (groups first,
 * then users), merges the results, deactivates linked users missing from the snapshot, and
 * reconciles the user-connector and group-connector link tables. A scheduled import handles one
 * connector by id, takes a lazy or standard path, and removes links and deactivates users missing
 * from that connector's data. Counters and error texts from every path are added into a shared
 * ActiveDirectoryImportResultData through GetResultImport.
 */
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.ImportLdapGroupAndUsers.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Paginator;
using System.Transactions;
using TypeOperationResult = ZaldeTec.Services.Interfaces.TypeOperationResult;

namespace ZaldeTec.Services;

/// <summary>
/// Every dependency comes in through the primary constructor. The Semaphore field is static, so it
/// is shared by every instance of the service in the process and admits one manual import at a
/// time. The scheduled per-connector methods never touch it.
/// </summary>
public sealed class ImportUserService(
    ZaldeTecDatabaseContext dbContext, 
    UserManager<ZaldeTecUser> userManager,
    IUserConnectorService<ZALDETEC.ExternalUserImport.DTO.LdapUserConnector> userConnectorService,
    IImportGroupAndUsersService importGroupAndUsersService,
    IAuditService auditService,
    IStringLocalizer<SharedResource> localizer,
    IUserMediator userMediator,
    ILdapUserCatalog ldapUserCatalog,
    IUsersService usersService,
    DirectoriesService directoriesService,
    ILogger<ImportUserService> logger) : IImportUserService
{
    // Семафор вместо lock: нельзя держать блокировку через await.
    private static readonly SemaphoreSlim Semaphore = new(1, 1);

    /// <summary>
    /// The manual import entry point. When includeUsersFromLazyConnectors is false, lazy connectors
    /// are skipped entirely. Any failure after the linked-user query is returned as an Error result
    /// instead of being thrown, while a failure of that query itself is rethrown to the caller.
    /// Whatever earlier steps saved to the database before an error stays saved.
    /// </summary>
    public async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportUsersFromActiveDirectory(
        bool includeUsersFromLazyConnectors,
        CancellationToken cToken = default)
    {
        // Параллельные вызовы ждут асинхронно, а если
        // в семафоре кто-то есть — пишем, что текущий запуск добавлен в очередь.
        if (Semaphore.CurrentCount == 0)
        {
            // The count is read separately from the wait below, so this warning only reports what
            // was seen at that moment; the queueing itself is done by WaitAsync.
            logger.LogWarning("Manual import has been added to the queue because another manual import has already been started.");
        }

        // If the token is cancelled while waiting, WaitAsync throws before the semaphore is taken,
        // so no Release is owed on that path.
        await Semaphore.WaitAsync(cToken);
        // Logged only after the semaphore is acquired, so queued runs log their start when they
        // actually begin.
        logger.LogInformation("Manual import was started by the user \"{user}\".", usersService.GetCurrentUserName());

        // One result object is passed by reference through every import step, and each step adds
        // its counts to it in place.
        var importResultData = new ActiveDirectoryImportResultData();
        var groupAccumulator = new List<(string Sid, int ConnectorId)>(); // Accumulates группы for post-import link sync.

        List<string> linkedUserNames;
        try
        {
            // These are the names of users with at least one connector link, read before anything
            // is imported. Distinct collapses users linked to several connectors. The list later
            // serves as the deactivation candidate set and is also handed to the lazy import.
            linkedUserNames = await dbContext.Users
                .Join(dbContext.UserConnectorReferences, u => u.Id, r => r.UserId, (u, r) => u.UserName)
                .Distinct()
                .ToListAsync(cToken);
        }
        catch
        {
            // This query runs before the try/finally that owns the release, so it needs its own
            // release. Without it, one failed query would leave the count at zero and every later
            // manual import would wait forever.
            _ = Semaphore.Release();
            throw;
        }

        try
        {
            // Returns (eager, lazy); the lazy list is already empty unless lazy connectors were
            // requested.
            var (connectors, lazyConnectors) = await GetEnabledConnectorsAsync(includeUsersFromLazyConnectors, cToken);
            // Nothing to import: the result is returned with zero counters. No deactivation or
            // link sync runs.
            if (connectors.Count == 0 && (!includeUsersFromLazyConnectors || lazyConnectors.Count == 0))
            {
                return OperationResult.Success(importResultData);
            }

            // Reads the directory data of all eager connectors as one combined snapshot.
            var adData = await GetUsersByConnectorsAsync(connectors, cToken);
            // With an empty eager snapshot and no lazy pass, the run ends here. Deactivation and
            // link cleanup never see an empty user list.
            if (adData.IsEmpty() && !includeUsersFromLazyConnectors)
            {
                return OperationResult.Success(importResultData);
            }

            // Imports the eager data and returns only the users whose import succeeded, tagged
            // with their connector id. Groups are added to groupAccumulator.
            var importedUsers = await ImportAdDataAsync(adData, importResultData, groupAccumulator, cToken);

            // In the lazy case, UpdateUsersByLazyConnectorsAsync runs first with the eager users.
            // ConcatResultsAsync then appends its output and fills in missing user ids and
            // connector objects, which the later steps rely on.
            var actualUsers = includeUsersFromLazyConnectors
                ? await ConcatResultsAsync(importedUsers, await UpdateUsersByLazyConnectorsAsync(lazyConnectors, importedUsers, linkedUserNames, importResultData, groupAccumulator, cToken), cToken)
                : await ConcatResultsAsync(importedUsers, null, cToken);

            // Deactivation matches by user name against the merged list. The two link syncs after
            // it match by (UserId, ConnectorId) pairs, which exist only because ConcatResultsAsync
            // filled the ids.
            await DeactivateMissingUsersAsync(actualUsers, linkedUserNames, cToken);
            await SyncUserConnectorReferencesAsync(actualUsers, cToken);
            // Group links are synced last, using every group collected from the eager and lazy
            // passes.
            await SyncGroupConnectorReferencesAsync(groupAccumulator, cToken);
        }
        catch (Exception e)
        {
            // The finally block still releases the semaphore after this return.
            return OperationResult.Error<ActiveDirectoryImportResultData>(e);
        }
        finally
        {
            // This also runs on the early returns above, so every exit after a successful
            // WaitAsync releases exactly once.
            _ = Semaphore.Release();
        }

        return OperationResult.Success(importResultData);
    }

    /// <summary>
    /// Загружает все включенные соединения и возвращает пару
    /// (неленивые, ленивые). Ленивые возвращаются только при includeLazy.
    /// </summary>
    private async Task<(IReadOnlyList<LdapUserConnector> Eager, IReadOnlyList<LdapUserConnector> Lazy)> GetEnabledConnectorsAsync(
        bool includeLazy,
        CancellationToken cToken)
    {
        // The count is fetched first so all connectors can be read in a single page. A failed
        // count or a count of zero gives two empty lists.
        var connectorsCountOpResult = await userConnectorService.GetConnectorsCountAsync(cToken);
        if (connectorsCountOpResult.Status != StatusOperation.Success || connectorsCountOpResult.Result == 0)
        {
            return ([], []);
        }

        // A page size equal to the total count on page 1 returns every connector. The empty search
        // text applies no filter.
        var opResult = await userConnectorService.GetAllConnectorsAsync(
            new BasePaginator
            {
                Pager = new Pager { CountOnPage = connectorsCountOpResult.Result, CurrentPage = 1 },
                SearchText = string.Empty,
                TotalCount = 0
            },
            cToken);

        // Disabled connectors are dropped and the rest are keyed by UseLazyLoad. Example: A eager
        // enabled, B lazy enabled, C eager disabled gives {false: [A], true: [B]}.
        var grouped = opResult.Result!
            .Where(c => c.Connector.IsEnabled)
            .GroupBy(c => c.UseLazyLoad)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<LdapUserConnector>)g.ToList());

        // A missing key means no connector of that kind, and yields an empty list.
        var eager = grouped.GetValueOrDefault(false, []);
        var lazy = includeLazy ? grouped.GetValueOrDefault(true, []) : (IReadOnlyList<LdapUserConnector>)[];
        return (eager, lazy);
    }

    /// <summary>
    /// Читает данные AD из каждого соединения и объединяет в один снэпшот.
    /// </summary>
    private Task<CollectionActiveDirectoryImportData> GetUsersByConnectorsAsync(IReadOnlyList<LdapUserConnector> connectors, CancellationToken cToken) =>
        ldapUserCatalog.ImportMultiConnectorsAsync(connectors, cToken)
            .ContinueWith(t => t.Result.Result, TaskContinuationOptions.OnlyOnRanToCompletion);

    /// <summary>
    /// Импортирует снэпшот AD: сначала группы, затем пользователи. Записывает
    /// счетчики положительного/ошибочного результата в importResultData.
    /// </summary>
    private async Task<IReadOnlyList<UpdatedUserInfo>> ImportAdDataAsync(
        CollectionActiveDirectoryImportData adData,
        ActiveDirectoryImportResultData result,
        List<(string Sid, int ConnectorId)> groupAccumulator,
        CancellationToken cToken)
    {
        // Collects every successfully imported user across all snapshots in this batch.
        var imported = new List<UpdatedUserInfo>();

        // ImportData and ConnectorIds are parallel lists: index i pairs a snapshot with the id of
        // the connector it came from.
        for (var i = 0; i < adData.ImportData.Count; i++)
        {
            var data = adData.ImportData[i];
            var connId = adData.ConnectorIds[i];
            // Groups are imported before users, and user group lists are rewritten to SIDs in
            // between; see ImportGroupsAndUsersWithAuditLogsAsync.
            var (importGroups, importUsers) = await ImportGroupsAndUsersWithAuditLogsAsync(data, connId, cToken);

            // Accumulate groups imported in this connector for the join-table link sync.
            groupAccumulator.AddRange(data.ActiveDirectoryImportedGroups.Select(g => (g.Sid, ConnectorId: connId)));

            // Item2 is the operation result. Failed users are left out, and the kept entries carry
            // no UserId or Connector yet; ConcatResultsAsync fills those in.
            imported.AddRange(importUsers
                .Where(u => u.Value.Item2.Status == StatusOperation.Success)
                .Select(u => new UpdatedUserInfo(null, u.Value.Item2.Result!.UserName!, connId, null)));

            // Adds this connector's counts and errors to the shared result.
            GetResultImport(importGroups, importUsers, result, logger);
        }

        return imported;
    }

    /// <summary>
    /// Синхронизация join-таблицы: add links for импортированные (группа, ConnectorId)
    /// pairs and remove links for stale connectors. Scoped to groups imported by
    /// the current run (passed via <paramref name="importedGroups"/>).
    /// </summary>
    private async Task SyncGroupConnectorReferencesAsync(
        IEnumerable<(string Sid, int ConnectorId)> importedGroups,
        CancellationToken cToken)
    {
        // Group identities imported in this run.
        var bySid = importedGroups
            .Where(x => !string.IsNullOrEmpty(x.Sid))
            .GroupBy(x => x.Sid, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(v => v.ConnectorId).Distinct().ToList(),
                StringComparer.OrdinalIgnoreCase);

        // The dictionary drops empty SIDs, merges SIDs that differ only in case, and removes
        // duplicate connector ids. Example: ("G1",1), ("g1",2), ("G1",1), ("",3) gives {"G1": [1,
        // 2]}. If no SID remains, there is nothing to sync.
        if (bySid.Count == 0)
        {
            return;
        }

        // Loads only groups whose stored SID is among the SIDs imported in this run. Groups from
        // earlier runs keep their links untouched.
        var groups = await dbContext.Groups
            .Where(g => g.ActiveDirectorySid != null && bySid.Keys.Contains(g.ActiveDirectorySid))
            .Select(g => new { g.Id, g.ActiveDirectorySid })
            .ToListAsync(cToken);

        foreach (var grp in groups)
        {
            // The lookup goes through the case-insensitive dictionary, so a stored SID differing
            // only in case still finds its connector list.
            var connectorIds = bySid[grp.ActiveDirectorySid!];
            // The current links are read per group, which costs one query for each matched group.
            var existing = await dbContext.GroupConnectorReferences
                .Where(r => r.GroupId == grp.Id)
                .Select(r => r.UserConnectorId)
                .ToListAsync(cToken);

            // Example: imported connectors [1, 2] and existing links [2, 3] give toAdd = [1] and
            // toRemove = [3].
            var toAdd = connectorIds.Except(existing).ToList();
            var toRemove = existing.Except(connectorIds).ToList();

            foreach (var connector in toAdd)
            {
                // New links are only tracked here; the single SaveChangesAsync after the loop
                // writes them all.
                _ = dbContext.GroupConnectorReferences.Add(new GroupConnectorReference
                {
                    GroupId = grp.Id,
                    UserConnectorId = connector
                });
            }

            // A group that only gains links skips the delete and the log line.
            if (toRemove.Count == 0)
            {
                continue;
            }

            // ExecuteDeleteAsync runs in the database at once and bypasses the change tracker.
            // Removals therefore happen before the additions tracked above are saved.
            _ = await dbContext.GroupConnectorReferences
                .Where(r => r.GroupId == grp.Id && toRemove.Contains(r.UserConnectorId))
                .ExecuteDeleteAsync(cToken);

            logger.LogInformation(
                "Synchronization references of the group ID \"{id}\" and connectors during manual import:\nAdd connector Ids: {toAdd};\nRemove connector Ids: {toRemove}.",
                grp.Id, toAdd, toRemove);
        }

        // Persists every link added in the loop for all groups in one save.
        _ = await dbContext.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Runs the lazy connectors and returns their successfully imported users. Their groups and
    /// counters go into the same accumulator and result object as the eager pass.
    /// </summary>
    private async Task<IReadOnlyList<UpdatedUserInfo>> UpdateUsersByLazyConnectorsAsync(
        IReadOnlyList<LdapUserConnector> lazyConnectors,
        IReadOnlyList<UpdatedUserInfo> importedUsers,
        IEnumerable<string> linkedUserNames,
        ZaldeTec.SerializationTypes.ActiveDirectoryImportResultData result,
        List<(string Sid, int ConnectorId)> groupAccumulator,
        CancellationToken cToken)
    {
        var linked = new List<UpdatedUserInfo>();
        // The comparer is case-insensitive, so names differing only in case count as one. The set
        // starts with the eager users' names.
        var alreadyHandled = new HashSet<string>(
            importedUsers.Select(u => u.UserName),
            StringComparer.OrdinalIgnoreCase);
        // Adds the names that already had connector links before this run.
        alreadyHandled.UnionWith(linkedUserNames);

        // The combined name set is handed to the catalog together with the lazy connectors.
        var lazyDataOp = await ldapUserCatalog.ImportMultiLazyConnectorsAsync(lazyConnectors, alreadyHandled, cToken);
        // The lazy snapshot goes through the same ImportAdDataAsync as eager data, so groups are
        // rewritten, audited and accumulated the same way.
        var lazyData = await ImportAdDataAsync(lazyDataOp.Result, result, groupAccumulator, cToken);
        linked.AddRange(lazyData);

        return linked;
    }

    /// <summary>
    /// Уточняет ссылки таблиц пользователь-соединение для полного снимка, включая связанные лениво-импортируемые записи.
    /// </summary>
    private async Task SyncUserConnectorReferencesAsync(
        IReadOnlyList<UpdatedUserInfo> actualUsers,
        CancellationToken cToken)
    {
        // Deduplicates on the name and connector pair. The anonymous type compares names
        // case-sensitively, so "User1" and "user1" with connector 1 stay separate entries.
        var distinct = actualUsers.DistinctBy(u => new { u.UserName, u.ConnectorId }).ToList();
        foreach (var info in distinct)
        {
            var userId = info.UserId;
            // Entries still without an id are resolved by name one more time.
            if (string.IsNullOrEmpty(userId))
            {
                userId = await usersService.GetUserIdByName(info.UserName);
            }

            // A missing connector object is treated as not lazy.
            var useLazyLoadConnector = info.Connector?.UseLazyLoad ?? false;
            // Only a successful call is logged; other statuses pass silently and the loop
            // continues.
            var opResult = await userConnectorService.AddUserConnectorReferenceByUserIdAsync(userId!, info.ConnectorId, useLazyLoadConnector, cToken);
            if (opResult.Status == StatusOperation.Success)
            {
                logger.LogInformation("Reference has been created to link the user \"{name}\" and the connector ID \"{connectorId}\" during manual import.", info.UserName, info.ConnectorId);
            }
        }

        // Cleanup receives the full list, not the deduplicated one. It only builds a set of pairs
        // from it, so duplicates do not matter there.
        await RemoveObsoleteReferencesAsync(actualUsers, cToken);
    }

    private async Task RemoveObsoleteReferencesAsync(
        IReadOnlyList<UpdatedUserInfo> actualUsers,
        CancellationToken cToken)
    {
        // A set of (UserId, ConnectorId) tuples with ordinal string equality. Entries whose UserId
        // stayed null give (null, id) pairs, which match no stored link.
        var actualPairs = actualUsers.Select(u => (u.UserId, u.ConnectorId)).ToHashSet();

        // Only links belonging to active connectors are considered. If that list cannot be read,
        // no link is removed.
        var connectorsOp = await userConnectorService.GetActiveConnectorsAsync(cToken);
        if (!connectorsOp.IsSuccess)
        {
            return;
        }

        var connectorIds = connectorsOp.Result!.Select(static x => x.Connector.Id).ToArray();
        // Loads every link of the active connectors, across all users.
        var references = await dbContext.UserConnectorReferences
            .Where(r => connectorIds.Contains(r.Connector.Id))
            .ToListAsync(cToken);

        // No links means nothing to prune.
        if (references.Count == 0)
        {
            return;
        }

        // Resolve user names only when the information log is enabled.
        var userNames = new Dictionary<string, string>();
        // User names are needed only for the log message. When information logging is off, the
        // message falls back to the user id.
        if (logger.IsEnabled(LogLevel.Information))
        {
            userNames = await usersService.GetUserNamesByIdsDictionary(references.Select(p => p.UserId), cToken);
        }

        var linksToDelete = new List<UserConnectorReference>();
        // Links are handled per user, so the keep-at-least-one rule applies to each user
        // separately.
        foreach (var group in references.GroupBy(r => r.UserId))
        {
            var userId = group.Key;
            // One user lookup per group, which means one call for each linked user.
            var user = await usersService.GetUserByIdAsync(userId);

            // Links are pruned only when the user is active or appears by id in actualUsers; the
            // All-with-not-equal test means "any entry has this id". An inactive user absent from
            // the snapshot keeps all of their links.
            if (user.IsActive ||
                !actualUsers.All(u => !string.Equals(u.UserId, userId, StringComparison.Ordinal)))
            {
                // Keeps the links whose user and connector pair was seen in this run. Example:
                // links to connectors 1 and 2, with only (user, 2) in the snapshot, keeps [2] and
                // removes [1].
                var keep = group.Where(r => actualPairs.Contains((r.UserId, r.Connector.Id))).ToList();

                // Always keep at least one link.
                if (keep.Count == 0)
                {
                    // When no pair matched, the link kept is whichever comes first in the group as
                    // loaded.
                    keep.Add(group.First());
                }

                // Everything in the group not kept is queued for removal.
                var toRemove = group.Except(keep).ToList();
                linksToDelete.AddRange(toRemove);

                if (toRemove.Count > 0)
                {
                    logger.LogInformation("During the manual import process, the following connections with IDs connectors for the user \"{name}\" were removed: {toRemove}.", userNames.GetValueOrDefault(userId, userId), string.Join(", ", toRemove));
                }
            }
        }

        if (linksToDelete.Count == 0)
        {
            return;
        }

        // The removed entities are the ones tracked by the query above, deleted in a single save.
        dbContext.UserConnectorReferences.RemoveRange(linksToDelete);
        _ = await dbContext.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Деактивирует связанных с соединениями пользователей-кандидатов, отсутствующих в текущем снимке.
    /// </summary>
    private async Task DeactivateMissingUsersAsync(
        IReadOnlyList<UpdatedUserInfo> actualUsers,
        IEnumerable<string> candidatesForDeactivation,
        CancellationToken cToken)
    {
        // A null candidate list becomes an empty set. Both sets ignore case.
        var candidates = new HashSet<string>(candidatesForDeactivation ?? [], StringComparer.OrdinalIgnoreCase);
        var activeNames = new HashSet<string>(actualUsers.Select(u => u.UserName).Distinct(), StringComparer.OrdinalIgnoreCase);

        // Selects users who are candidates, are absent from the snapshot by name, are still active
        // and have at least one connector link. Example: candidates {a, b, c} and actual {a}
        // select b and c if both are active and linked.
        var usersToDeactivate = await dbContext.Users
            .Where(u => candidates.Contains(u.UserName) && !activeNames.Contains(u.UserName) && u.IsActive &&
                        dbContext.UserConnectorReferences.Any(r => r.UserId == u.Id))
            .Select(u => new { u.Id, u.UserName })
            .ToArrayAsync(cToken);

        // Nothing to deactivate: the warning and the bulk update are skipped.
        if (usersToDeactivate.Length == 0)
        {
            return;
        }

        logger.LogWarning("During the manual import process, the following users will be deactivated: {toDeactivateUserNames}.", string.Join(',', usersToDeactivate.Select(u => u.UserName).ToArray()));

        // The ids go to the bulk update with false, the value this path passes to deactivate
        // users, as the warning above states.
        _ = await usersService.BulkUpdateInactiveFieldForUsersAsync(usersToDeactivate.Select(u => u.Id).ToArray(), false, cToken);
    }

    /// <summary>
    /// Объединяет два снимка UpdatedUserInfo и дополняет недостающие идентификаторы пользователей и коннекторы из БД.
    /// </summary>
    private async Task<IReadOnlyList<UpdatedUserInfo>> ConcatResultsAsync(
        IReadOnlyList<UpdatedUserInfo> first,
        IReadOnlyList<UpdatedUserInfo>? second,
        CancellationToken cToken)
    {
        // The eager list comes first and the lazy list follows. A null second list adds nothing.
        var merged = first.Concat(second ?? []).ToList();

        for (var i = 0; i < merged.Count; i++)
        {
            var info = merged[i];

            // An entry without an id is looked up by name. A null lookup leaves the entry
            // unchanged.
            if (string.IsNullOrEmpty(info.UserId))
            {
                var uid = await usersService.GetUserIdByName(info.UserName);
                if (uid is not null)
                {
                    // UpdatedUserInfo is a record, and `with` builds a changed copy. The write
                    // back at the end of the loop is what stores it.
                    info = info with { UserId = uid };
                }
            }

            // The connector is fetched per entry without caching, so entries sharing a connector
            // id repeat the call. A failed lookup leaves Connector null.
            if (info.Connector is null)
            {
                var connOp = await userConnectorService.GetConnectorByIdAsync(info.ConnectorId, cToken);
                if (connOp.Status == StatusOperation.Success)
                {
                    var conn = connOp.Result!;
                    info = info with { Connector = conn };
                }
            }

            merged[i] = info;
        }

        return merged;
    }

    #region methods import users from service

    public async Task<ZaldeTecUser> ImportOpenIdUserAsync(OpenIdUserDataDTO userData, int connectorId)
    {
        // Looks for a user already bound to the "OpenID" login provider under this Sub value.
        var existingUserFromOpenIdProvider = await userManager.FindByLoginAsync("OpenID", userData.Sub);
        if (existingUserFromOpenIdProvider is null)
        {
            // No bound login: a user with the same name from another source gets linked instead of
            // a new user being created.
            var existingUserFromAnotherSource = await userManager.FindByNameAsync(userData.Name);
            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
            // awaits. If Complete is never reached because something threw, the enlisted work is
            // rolled back when the scope is disposed.
            using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
            if (!string.IsNullOrEmpty(userData.Email))
            {
                // The email must not belong to any other user. The user matched by name is
                // excluded, so re-linking that user with their own email passes. The comparison
                // uses the upper-cased email against NormalizedEmail.
                if (await userManager.Users.AnyAsync(a => a.NormalizedEmail == userData.Email.ToUpper() &&
                                                          (existingUserFromAnotherSource == null ||
                                                           existingUserFromAnotherSource.Id != a.Id), cancellationToken: default))
                {
                    // A taken email aborts the whole branch before any user is created or changed.
                    throw new Exception(localizer["Email {0} is already taken.", userData.Email]);
                }
            }

            // извлечение полного имени для записи описания
            var displayName = string.IsNullOrEmpty(userData.DisplayName) ? userData.Name : userData.DisplayName;

            // привязка данных от OpenID к существующему пользователю ИЛИ создание нового
            if (existingUserFromAnotherSource is not null)
            {
                // Overwrites the matched user's name, email and display name with the provider's
                // values.
                existingUserFromAnotherSource.UserName = userData.Name;
                existingUserFromAnotherSource.Email = userData.Email;
                existingUserFromAnotherSource.DisplayName = displayName;
            }

            // A new user is created active, with a UTC creation date.
            var user = existingUserFromAnotherSource ?? new ZaldeTecUser
            {
                UserName = userData.Name,
                DisplayName = displayName,
                Email = userData.Email,
                DateCreated = DateTime.UtcNow,
                IsActive = true
            };

            // сохранение пользователя в системе
            var identityResult =
                existingUserFromAnotherSource is null
                ? await userManager.CreateAsync(user)
                : await userManager.UpdateAsync(user);

            auditService.AddUserAuditLogs(user, ChangeType.Add);
            _ = await directoriesService.CreatePersonalDirectoryAsync(user);

            await userMediator.Notify(user, ChangeType.Add, true, default);

            // Identity errors are joined into one message. The throw leaves the scope without
            // Complete.
            if (!identityResult.Succeeded)
            {
                throw new Exception(string.Join(" ", identityResult.Errors.Select(s => s.Description)));
            }

            // запись информации для входа
            var result = await userManager.AddLoginAsync(user, new UserLoginInfo("OpenID", userData.Sub, userData.Name));
            // A failed login binding also throws and rolls back the scope.
            if (!result.Succeeded)
            {
                throw new Exception(string.Join(" ", result.Errors.Select(s => s.Description)));
            }

            // привязываем к подключению коннектора
            var opResult =
                await userConnectorService.AddUserConnectorReferenceByUserIdAsync(user.Id, connectorId, false, default);
            // Of the error results, only a missing-connector exception is rethrown; any other
            // error still lets the user be committed.
            if (opResult.Status == StatusOperation.Error)
            {
                if (opResult.Exception is UserConnectorReferenceNotFoundConnectorException)
                {
                    throw opResult.Exception;
                }
            }

            // Commits everything done inside the scope.
            scope.Complete();
            return user;
        }
        else
        {
            // извлечение полного имени для записи описания
            var displayName = string.IsNullOrEmpty(userData.DisplayName) ? userData.Name : userData.DisplayName;

            // изменение данных пользователя
            existingUserFromOpenIdProvider.UserName = userData.Name;
            // This branch has no transaction scope and no email uniqueness check. It copies the
            // provider's current name, email and display name onto the bound user.
            existingUserFromOpenIdProvider.Email = userData.Email;
            existingUserFromOpenIdProvider.DisplayName = displayName;

            // Audit and notification use Modify and are issued before UpdateAsync stores the
            // change.
            auditService.AddUserAuditLogs(existingUserFromOpenIdProvider, ChangeType.Modify);
            await userMediator.Notify(existingUserFromOpenIdProvider, ChangeType.Modify, true, default);

            // A failed update throws with the joined identity errors.
            var result = await userManager.UpdateAsync(existingUserFromOpenIdProvider);

            if (!result.Succeeded)
            {
                throw new Exception(string.Join(" ", result.Errors.Select(s => s.Description)));
            }

            return existingUserFromOpenIdProvider;
        }
    }

    /// <summary>
    /// Hangfire's DisableConcurrentExecution takes a distributed lock for this job method with a
    /// zero-second timeout. A run that starts while another holds the lock fails at once instead of
    /// waiting.
    /// </summary>
    [DisableConcurrentExecution(0)]
    public Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserConcurrentDisabledAsync(int connectorId,
        CancellationToken cToken) => ImportLdapUserAsync(connectorId, cToken);

    /// <summary>
    /// Only the Id of the passed connector is used. The connector is reloaded by id, so the
    /// object's other fields have no effect.
    /// </summary>
    [DisableConcurrentExecution(0)]
    [Obsolete("Используется для плавной миграции джобов. Удалить через версию", false)]
    public Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserConcurrentDisabledAsync(ZALDETEC.ExternalUserImport.DTO.LdapUserConnector userData, CancellationToken cToken) =>
        ImportLdapUserAsync(userData.Id, cToken);

    /// <summary>
    /// Запускает импорт для одного соединения. Для соединения с
    /// UseLazyLoad=true выполняется ленивый импорт, для обычного соединения — стандартный.
    /// </summary>
    public async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserAsync(int connectorId,
        CancellationToken cToken)
    {
        // Loads the connector and maps the lookup status onto the result. Denied is reported as
        // NotFound, and any unlisted status throws.
        var connectorOp = await userConnectorService.GetConnectorByIdAsync(connectorId, cToken);
        LdapUserConnector? userData = null;
        switch (connectorOp.Status)
        {
            case StatusOperation.Success:
                userData = connectorOp.Result;
                break;
            case StatusOperation.Error:
                return OperationResult.Error<ActiveDirectoryImportResultData>(connectorOp.Exception!);
            case StatusOperation.Abort:
                return OperationResult.Abort<ActiveDirectoryImportResultData>(null);
            case StatusOperation.Denied:
                return OperationResult.NotFound<ActiveDirectoryImportResultData>(null);
            default:
                throw new ArgumentOutOfRangeException();
        }

        logger.LogInformation("Scheduled import was started for the connector ID \"{connectorId}\".", connectorId);
        var importResultData = new ActiveDirectoryImportResultData();

        // Lazy connectors take their own path and return from inside this block. The
        // importResultData above is not used on that path.
        if (userData!.UseLazyLoad)
        {
            var lazyOpResult = await ImportLdapUsersByLazyConnectorAsync(userData, cToken);
            switch (lazyOpResult.Status)
            {
                case StatusOperation.Success:
                    logger.LogInformation("Scheduled import was completed for the connector ID = \"{connectorId}\".", connectorId);
                    return OperationResult.Success(lazyOpResult.Result);
                case StatusOperation.Error:
                    logger.LogError(lazyOpResult.Exception, "Scheduled import for the connector ID \"{connectorId}\" failed.", connectorId);
                    return OperationResult.Error<ActiveDirectoryImportResultData>(lazyOpResult.Exception!);
                case StatusOperation.Abort:
                    logger.LogError("Scheduled import for the connector ID \"{connectorId}\" failed. Import aborted.", connectorId);
                    return OperationResult.Abort<ActiveDirectoryImportResultData>(null);
                default:
                    logger.LogError("Scheduled import for the connector ID \"{connectorId}\" failed. Unknown status: \"{status}\".",
                        connectorId, lazyOpResult.Status);
                    throw new ArgumentOutOfRangeException();
            }
        }

        // Standard path: reads this single connector's full snapshot from the catalog.
        var importByLdapConnectorDataOpResult = await GetLdapUsersByConnectorAsync(userData, cToken);
        CollectionActiveDirectoryImportData collectionData;
        switch (importByLdapConnectorDataOpResult.Status)
        {
            case StatusOperation.Success:
                collectionData = importByLdapConnectorDataOpResult.Result!;
                break;
            case StatusOperation.Error:
                logger.LogError(importByLdapConnectorDataOpResult.Exception!, "Scheduled import for the connector ID \"{connectorId}\" failed.", connectorId);
                return OperationResult.Error<ActiveDirectoryImportResultData>(importByLdapConnectorDataOpResult.Exception!);
            case StatusOperation.Abort:
                logger.LogError("Scheduled import for the connector ID \"{connectorId}\" failed. Import aborted.", connectorId);
                return OperationResult.Abort<ActiveDirectoryImportResultData>(null);
            default:
                logger.LogError("Scheduled import for the connector ID \"{connectorId}\" failed. Unknown status: \"{status}\".",
                    connectorId, importByLdapConnectorDataOpResult.Status);
                throw new ArgumentOutOfRangeException();
        }

        // An empty snapshot is an Error carrying EmptyDataImportLdapException. Returning here
        // means that snapshot never reaches the deactivation step in ImportCollectionDataAsync.
        if (collectionData.IsEmpty())
        {
            logger.LogInformation("Scheduled import for the connector ID \"{connectorId}\" completed earlier. There are no enabled connectors for importing users.", connectorId);
            return OperationResult.Error<ActiveDirectoryImportResultData>(
                new EmptyDataImportLdapException("The current connection and catalog does not contain data for importing users. Check the connection settings."));
        }

        // Imports the snapshot, prunes links for users missing from it, deactivates those users
        // and fills importResultData.
        await ImportCollectionDataAsync(collectionData, importResultData, cToken);

        logger.LogInformation("Scheduled import was completed for the connector ID \"{connectorId}\".", connectorId);
        return OperationResult.Success(importResultData);
    }

    [Obsolete("Используется для плавной миграции джобов. Удалить через версию", false)]
    public Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserAsync(ZALDETEC.ExternalUserImport.DTO.LdapUserConnector userData,
        CancellationToken cToken) =>
        ImportLdapUserAsync(userData.Id, cToken);

    /// <summary>
    /// Импорт данных AD для одного лениво-импортируемого соединения: загружаются
    /// только активные пользователи, уже связанные с этим соединением.
    /// </summary>
    private async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUsersByLazyConnectorAsync(
        ZALDETEC.ExternalUserImport.DTO.LdapUserConnector lazyConnector,
        CancellationToken cToken = default)
    {
        // A null connector or one without UseLazyLoad yields NotFound.
        if (lazyConnector is null || !lazyConnector.UseLazyLoad)
        {
            return OperationResult.NotFound<ActiveDirectoryImportResultData>(null);
        }

        var result = new ActiveDirectoryImportResultData();
        try
        {
            // Ids of every user linked to this connector, read before the import.
            var linkedUsersIds = await dbContext.UserConnectorReferences
                .Include(ucr => ucr.Connector)
                .Where(ucr => ucr.Connector.Id == lazyConnector.Connector.Id)
                .Select(ucr => ucr.UserId)
                .ToListAsync();

            // Only active linked users' names are passed to the catalog, so inactive linked users
            // are not part of this lazy pass.
            var linkedUserNames = await dbContext.Users
                .Where(u => linkedUsersIds.Contains(u.Id) && u.IsActive)
                .Select(u => u.UserName)
                .ToListAsync();
            // The catalog takes a collection, so the single connector is wrapped.
            var connectorsArray = lazyConnector.ToArraySingleElement();

            var collectionDataOpResult = await ldapUserCatalog.ImportMultiLazyConnectorsAsync(connectorsArray, linkedUserNames, cToken);
            CollectionActiveDirectoryImportData collectionData;
            switch (collectionDataOpResult.Status)
            {
                case StatusOperation.Success:
                    collectionData = collectionDataOpResult.Result!;
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<ActiveDirectoryImportResultData>(collectionDataOpResult.Exception!);
                case StatusOperation.Abort:
                    return OperationResult.Abort<ActiveDirectoryImportResultData>(null);
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // An empty lazy snapshot is an error, matching the standard path.
            if (collectionData.IsEmpty())
            {
                return OperationResult.Error<ActiveDirectoryImportResultData>(
                    new EmptyDataImportLdapException("The current connection and catalog does not contain data for importing users. Check the connection settings"));
            }

            // Uses the same link pruning and deactivation as the standard path, applied to the
            // lazy snapshot.
            await ImportCollectionDataAsync(collectionData, result, cToken);
        }
        catch (Exception e)
        {
            // Any exception from the queries, the catalog or the import becomes an Error result.
            return OperationResult.Error<ActiveDirectoryImportResultData>(e);
        }

        return OperationResult.Success(result);
    }

    /// <summary>
    /// Возвращает данные импорта AD для одного соединения.
    /// </summary>
    private Task<IOperationResult<CollectionActiveDirectoryImportData>> GetLdapUsersByConnectorAsync(ZALDETEC.ExternalUserImport.DTO.LdapUserConnector setting,
        CancellationToken cToken = default) =>
        ldapUserCatalog.ImportMultiConnectorsAsync([setting], cToken);

    /// <summary>
    /// Adds the counts from one connector's import to the shared result. Item1 tells New from
    /// Update; Item2 is the operation result. Example: 5 user entries, 3 successful New, 1
    /// successful Update and 1 Error, add 3 imported, 1 modified, 5 to the total and one error
    /// entry.
    /// </summary>
    private static void GetResultImport(
        Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)> importGroups, 
        Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)> importUsers,
        ActiveDirectoryImportResultData importResultData,
        ILogger<ImportUserService> logger)
    {
        importResultData.SuccessfullyImportedUsersCount += importUsers.Count(
            x => x.Value.Item2.Status == StatusOperation.Success &&
                 x.Value.Item1 == TypeOperationResult.New);
        importResultData.SuccessfullyModifiedUsersCount += importUsers.Count(
            x => x.Value.Item2.Status == StatusOperation.Success &&
                 x.Value.Item1 == TypeOperationResult.Update);
        // The total counts every attempted user, failures included.
        importResultData.TotalImportedUsersCount += importUsers.Count;
        // Errors are grouped by entry name and their messages joined with "; ". The key prefixes
        // are matched by Contains in the log counts below, so changing the prefix text changes
        // those counts.
        importResultData.UserImportErrors.AddRange(importGroups
            .Where(x => x.Value.Item2.Status == StatusOperation.Error).GroupBy(x => x.Key.Name)
            .Select(x => new
            {
                Key = "Error with import group = " + x.Key,
                Value = string.Join("; ", x.Select(v => v.Value.Item2.Exception!.Message))
            })
            .ToDictionary(k => k.Key, v => v.Value), DuplicateKeyBehavior.Replace);
        importResultData.UserImportErrors.AddRange(
            importUsers.Where(x => x.Value.Item2.Status == StatusOperation.Error).GroupBy(x => x.Key.Name)
                .Select(x => new
                {
                    Key = "Error with import user = " + x.Key,
                    Value = string.Join("; ", x.Select(v => v.Value.Item2.Exception!.Message))
                })
                .ToDictionary(k => k.Key, v => v.Value), DuplicateKeyBehavior.Replace);

        // The counts are computed only when they will be logged. successUsers and successModUsers
        // count group entries. The error counts cover everything accumulated in importResultData
        // so far, not just this call.
        if (logger.IsEnabled(LogLevel.Information))
        {
            var successUsers = importGroups.Count(x => x.Value.Item2.Status == StatusOperation.Success && x.Value.Item1 == TypeOperationResult.New);
            var successModUsers = importGroups.Count(x => x.Value.Item2.Status == StatusOperation.Success && x.Value.Item1 == TypeOperationResult.Update);
            var errorUsersLogin = importResultData.UserImportErrors.Count(err => err.Key.Contains("Error with import user"));
            var errorGroupsLogin = importResultData.UserImportErrors.Count(err => err.Key.Contains("Error with import group"));
            logger.LogInformation("Import results:\nSuccessfully imported users: {usersImportCount}.\nOf which {newUsersImportCount} were added for the first time, and {updatedUsersImportCount} were updated.\nSuccessfully imported groups: {groupsImportCount}.\nOf which {newGroupsImportCount} were added for the first time, and {updatedGroupsImportCount} were updated.\nThe number of users whose import failed: {failedUsersImportCount}.\nThe number of groups whose import failed: {failedGroupsImportCount}.", 
                importResultData.TotalImportedUsersCount, importResultData.SuccessfullyImportedUsersCount,  importResultData.SuccessfullyModifiedUsersCount, importGroups.Count, successUsers, successModUsers, errorUsersLogin, errorGroupsLogin);
        }
    }

    /// <summary>
    /// Импортирует данные всех соединений: группы и пользователей.
    /// Удаляет ссылки на соединения для отсутствующих пользователей и деактивирует их.
    /// </summary>
    private async Task ImportCollectionDataAsync(
        CollectionActiveDirectoryImportData importByConnectors,
        ActiveDirectoryImportResultData importResultData,
        CancellationToken cToken = default)
    {
        // importedUsersIds gathers ids from every connector in the batch. deletedUsersIds grows
        // across iterations.
        var importedUsersIds = new HashSet<string>();
        var deletedUsersIds = new HashSet<string>();

        for (var i = 0; i < importByConnectors.ImportData.Count; i++)
        {
            var data = importByConnectors.ImportData[i];
            var connId = importByConnectors.ConnectorIds[i];
            var (importGroups, importUsers) = await ImportGroupsAndUsersWithAuditLogsAsync(data, connId, cToken);

            // Users whose import failed are included by name lookup, so a failed import is never
            // mistaken for a user removed from the directory.
            var userIds = await GetImportedUsersIdsAsync(importUsers);
            importedUsersIds.UnionWith(userIds);

            // Пользователи, связанные с соединением, но отсутствующие
            // в текущем импорте, считаются удаленными.
            deletedUsersIds.UnionWith(await GetDeletedUsersIdsAsync(connId, userIds, cToken));
            // The set has accumulated across earlier iterations, but the query removes links only
            // for the current connector, so ids collected earlier match only if they are also
            // linked here.
            if (deletedUsersIds.Count > 0)
            {
                // The query is built without executing. RemoveRange enumerates it, which loads and
                // tracks the matching links before the save deletes them.
                var referencesToDelete = dbContext.UserConnectorReferences
                    .Include(x => x.Connector)
                    .Where(x => x.Connector.Id == connId &&
                                deletedUsersIds.Contains(x.UserId));
                dbContext.UserConnectorReferences.RemoveRange(referencesToDelete);
                _ = await dbContext.SaveChangesAsync(cToken);
            }

            GetResultImport(importGroups, importUsers, importResultData, logger);
        }

        // Ids imported by any connector in this batch are dropped, so a user still present
        // elsewhere is not deactivated. Links already removed above stay removed.
        deletedUsersIds.ExceptWith(importedUsersIds);
        if (deletedUsersIds.Any() && logger.IsEnabled(LogLevel.Warning))
        {
            var usersNames = await usersService.GetUserNamesByIdsDictionary(deletedUsersIds, cToken);
            // The warning names only the first connector id of the batch.
            logger.LogWarning("During the scheduled import process for the connector ID \"{connectorId}\", the following users will be deactivated: {toDeactivateUserNames}.", importByConnectors.ConnectorIds[0], string.Join(',', usersNames.Values));
        }

        // Runs even when the set is empty; false is the value this path passes to deactivate.
        _ = await usersService.BulkUpdateInactiveFieldForUsersAsync(deletedUsersIds.ToArray(), false, cToken);
    }

    /// <summary>
    /// Импортирует группы и пользователей соединения и записывает результаты в аудит.
    /// Группы пользователей заменяются на SID успешно импортированных групп.
    /// </summary>
    private async Task<(Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)> importGroups,
        Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)> importUsers)>
        ImportGroupsAndUsersWithAuditLogsAsync(ZALDETEC.ExternalUserImport.SerializationTypes.ActiveDirectoryImportData data,
            int connId, CancellationToken cToken)
    {
        // A new audit helper is created per call and is used for both the group and the user
        // results.
        var auditImport = new ImportAuditHelper(auditService);

        // Groups are imported first so their SIDs exist before user memberships are rewritten.
        var importGroups = await importGroupAndUsersService.ImportGroupsAsync(data.ActiveDirectoryImportedGroups, connId, cToken);
        await auditImport.AuditImportGroupResult(importGroups);

        // Maps group distinguished names to stored SIDs, using successful imports only.
        var groupSidByDn = importGroups
            .Where(x => x.Value.Item2.Result is not null && x.Value.Item2.Status == StatusOperation.Success)
            .Select(x => new { x.Key.DistinguishedName, Sid = x.Value.Item2.Result!.ActiveDirectorySid })
            .ToList();

        foreach (var user in data.ActiveDirectoryImportedUsers)
        {
            // Example: a user in groups [DN1, DN2] where only DN1 was imported, with SID X, ends
            // up with [X]. Memberships in failed groups or groups outside the snapshot are
            // dropped.
            var resolvedSids = groupSidByDn
                .Where(g => user.Groups.Contains(g.DistinguishedName))
                .Select(g => g.Sid)
                .ToArray();
            // This changes the snapshot objects themselves, so the user import below sees SIDs
            // instead of distinguished names.
            user.Groups = resolvedSids;
        }

        // Users are imported with their rewritten memberships and the results are audited.
        var importUsers = await importGroupAndUsersService.ImportUsersAsync(data.ActiveDirectoryImportedUsers, connId, false, cToken);
        await auditImport.AuditImportUsersResult(importUsers);

        return (importGroups, importUsers);
    }

    /// <summary>
    /// Возвращает идентификаторы успешно импортированных пользователей, а для
    /// пользователей с ошибкой импорта — идентификаторы, найденные по имени.
    /// </summary>
    private async Task<HashSet<string>> GetImportedUsersIdsAsync(
        Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)> importedUsers)
    {
        // Ids of users whose import succeeded.
        var userIds = importedUsers
            .Where(x => x.Value.Item2.Status == StatusOperation.Success)
            .Select(x => x.Value.Item2.Result!.Id)
            .ToHashSet();

        // Names of users whose import did not succeed, resolved below by lookup.
        var stillImportError = importedUsers
            .Where(x => x.Value.Item2.Status != StatusOperation.Success)
            .Select(x => x.Key.Name);

        foreach (var user in stillImportError)
        {
            // Adds the stored id found for each such name, so existing users keep their links even
            // when their import failed.
            var userId = await usersService.GetUserIdByName(user);
            _ = userIds.Add(userId);
        }

        return userIds;
    }

    /// <summary>
    /// Возвращает идентификаторы пользователей, связанных с соединением в БД, которых
    /// больше нет в текущем снимке импортируемых идентификаторов.
    /// </summary>
    private async Task<HashSet<string>> GetDeletedUsersIdsAsync(int connectorId, HashSet<string> importedUsersIds,
        CancellationToken cToken) =>
        (await dbContext.UserConnectorReferences
            .Include(x => x.Connector)
            .Where(x => x.Connector.Id == connectorId)
            .Select(x => x.UserId)
            .ToListAsync(cToken))
        .Where(x => !importedUsersIds.Contains(x))
        .ToHashSet();

    #endregion
}
