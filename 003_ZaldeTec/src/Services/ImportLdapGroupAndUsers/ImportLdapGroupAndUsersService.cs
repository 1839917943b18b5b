/*
 * Imports directory groups and users into the application's user groups and identity users for one
 * LDAP connector. Groups are matched by SID against all stored groups, then created under a name
 * made unique among existing names or renamed in place, and each one gets the connector attached.
 * Users are split into batches, and each batch runs inside its own TransactionScope. For each
 * user, ImportOneUserAsync picks a new-user or existing-user strategy, stores it in a shared
 * field, and DoImportUserAsync runs that strategy's steps in a fixed order. A database error rolls
 * back only the current batch. A deleted connector stops all remaining batches, and the EF change
 * tracker is cleared after every batch.
 */
using AutoMapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.ImportLdapGroupAndUsers.Strategies;
using ZaldeTec.Services.Interfaces;
using System.Text;
using System.Transactions;

using IsolationLevel = System.Transactions.IsolationLevel;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using System.Diagnostics.CodeAnalysis;
using Npgsql;
using LoggableActions = ZaldeTec.Core.Enums.LoggableActions;

namespace ZaldeTec.Services.ImportLdapGroupAndUsers;

/// <summary>
/// Most failures come back as IOperationResult values paired with the input data and a New/Update
/// marker, so callers inspect results instead of catching exceptions.
/// </summary>
public sealed class ImportLdapGroupAndUsersService : IImportGroupAndUsersService
{
    private readonly IMapper _mapper;
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly IUserGroupService<UserGroupDto> _userGroupService;
    private readonly IUserConnectorService<LdapUserConnector> _userConnectorService;
    private readonly DirectoriesService _directoriesService;
    /// <summary>
    /// This field is mutable and is overwritten by every ImportOneUserAsync call. ImportUsersAsync
    /// reads it right after that call to tell an added user from a modified one, so imports on one
    /// instance must not overlap.
    /// </summary>
    private BaseImportUsersStrategy _userStrategy;
    private readonly IUserMediator _userMediator;
    private readonly IUserGroupRelationshipsService _userGroupRelationshipsService;
    private readonly IAuditService _auditService;
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly ILogger<ImportLdapGroupAndUsersService> _logger;
    /// <summary>
    /// Only ImportBatchSize and LazyImportDelayedAccess are read from these settings, both in
    /// ImportUsersAsync.
    /// </summary>
    private readonly LdapSettings _ldapSettings;

    public ImportLdapGroupAndUsersService(
        IMapper mapper,
        UserManager<ZaldeTecUser> userManager,
        IUserGroupService<UserGroupDto> userGroupService,
        IUserConnectorService<LdapUserConnector> userConnectorService,
        DirectoriesService directoriesService,
        IUserMediator userMediator,
        IUserGroupRelationshipsService userGroupRelationshipsService,
        IAuditService auditService,
        ZaldeTecDatabaseContext dbContext,
        ILogger<ImportLdapGroupAndUsersService> logger,
        IOptions<LdapSettings> ldapSettings)
    {
        this._mapper = mapper;
        this._userManager = userManager;
        _userMediator = userMediator;
        _userGroupRelationshipsService = userGroupRelationshipsService;
        this._userGroupService = userGroupService;
        this._userConnectorService = userConnectorService;
        _directoriesService = directoriesService;
        _auditService = auditService;
        _dbContext = dbContext;
        _logger = logger;
        // The settings are captured once here, when the service is constructed.
        _ldapSettings = ldapSettings.Value;
    }

    /// <inheritdoc />
    public async Task<(IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>))> ImportOneGroupAsync(
        ActiveDirectoryGroupData group, int userConnectorId, CancellationToken cToken = default)
    {
        // Stays null when the SID lookup returns any status other than Success, so a group that is
        // not found leads to creation below.
        UserGroupDto? tmpExistGroup = null;
        //Check for exist a group
        var tmpResultCheck = await _userGroupService.GetUserGroupBySidNameAsync(group.Sid, cToken);
        // An Exception status ends the call at once and returns the failed lookup result marked
        // New. Every other non-Success status falls through to creation.
        switch (tmpResultCheck.Status)
        {
            case StatusOperation.Success:
                tmpExistGroup = tmpResultCheck.Result!;
                break;
            case StatusOperation.Exception:
                return (group, (TypeOperationResult.New, tmpResultCheck));
        }

        if (tmpExistGroup is null)
        {
            //Creating a new group
            var tmpNewGroup = _mapper.Map<ActiveDirectoryGroupData, UserGroupDto>(group);
            //Add upper Connector criteria
            tmpNewGroup.Connectors.Add(new ConnectorDto { Id = userConnectorId, Name = "", Type = UserConnectorType.Ldap });
            var resultCreate = await _userGroupService.CreateUserGroupAsync(tmpNewGroup, cToken);
            return (group, (TypeOperationResult.New,resultCreate));
        }

        //Updating an existing group
        var tmpUpdateGroup = tmpExistGroup with { Name = group.Name };
        //Add upper Connector criteria
        tmpUpdateGroup.Connectors.Add(new ConnectorDto { Id = userConnectorId, Name = "", Type = UserConnectorType.Ldap });
        // Only Name is taken from the directory data; all other fields of the stored group are
        // kept as loaded.
        var resultUpdate = await _userGroupService.UpdateUserGroupAsync(tmpExistGroup.Id, tmpUpdateGroup, cToken);
        return (group, (TypeOperationResult.Update,resultUpdate));
    }

    /// <inheritdoc />
    public async Task<Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)>> ImportGroupsAsync(IEnumerable<ActiveDirectoryGroupData> groups,
        int userConnectorId, CancellationToken cToken = default)
    {
        // Keys are the imported group objects themselves, so each result can be traced back to the
        // input entry it came from.
        var tmpResult = new Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)>();

        //If we have not imported groups, then that's okay, we'll solve it in the next iteration of the code
        if (!groups.Any())
            return tmpResult;

        //Get exists groups, with out connector criteria
        var groupsExistResult = await _userGroupService.GetAllUserGroupsAsync(cToken);
        // Exception returns early with a single error entry. Aborted throws
        // OperationCanceledException when the token has been cancelled. All other statuses go on
        // to use Result.
        switch (groupsExistResult.Status)
        {
            case StatusOperation.Exception:
                {
                    // Safe from an empty sequence because of the Any check above; the whole
                    // failure is reported against the first group only.
                    tmpResult.Add(groups.FirstOrDefault()!,
                        (TypeOperationResult.New, OperationResult.Error<UserGroupDto>(groupsExistResult.Exception)));
                    return tmpResult;
                }
            case StatusOperation.Aborted: cToken.ThrowIfCancellationRequested(); break;
        }
        var groupsExist = groupsExistResult.Result!;

        // Starts as the names of every stored group and is kept in sync through the loop. Each
        // created or renamed group is checked against both the stored names and the names already
        // assigned in this run.
        var existingNames = groupsExist.Select(g => g.Name).ToList();
        var index = 0;
        foreach (var importedGroup in groups)
        {
            // This is an exact, case-sensitive SID comparison against the snapshot loaded before
            // the loop, so groups created earlier in this loop are not matched.
            var tmpExistGroup = groupsExist.FirstOrDefault(f => f.ActiveDirectorySid == importedGroup.Sid);
            var changeType = tmpExistGroup is null ? ChangeType.Added : ChangeType.Modified;
            // The index is 1-based. For example, the third of ten groups logs "Number: 3 from 10".
            var logInfo = $"Number: {++index} from {groups.Count()}. Connector ID: \"{userConnectorId}\". Change type: \"{NamingHelper.GetEnumDescriptionOrName(changeType)}\"";
            if (tmpExistGroup == null)
            {
                // Creating a new group
                var originalName = importedGroup.Name;

                // Find unique name and updated existing names
                importedGroup.Name = NamingHelper.GetNameToCopyPreview(importedGroup.Name, existingNames);

                // The name was changed on the input object itself, so the mapped DTO carries the
                // unique name. The dictionary key, which is that same object, also shows the new
                // name to the caller.
                var tmpNewGroup = _mapper.Map<ActiveDirectoryGroupData, UserGroupDto>(importedGroup);
                // Add upper Connector criteria
                tmpNewGroup.Connectors.Add(ConnectorDto.FromId(userConnectorId));

                var result = await _userGroupService.CreateUserGroupAsync(tmpNewGroup, cToken);
                // Check successfull result 
                tmpResult.Add(importedGroup, (TypeOperationResult.New, result));
                // The entry has already been added before this line, but a cancellation throw
                // discards the whole dictionary.
                if (result.Status == StatusOperation.Aborted) cToken.ThrowIfCancellationRequested();

                // The new name is reserved only on success, so a failed create leaves the name
                // free for a later group.
                if (result.Status == StatusOperation.Success)
                {
                    // By updating existingNames, standard duplicate protection will now work
                    existingNames.Add(tmpNewGroup.Name);

                    // Check if we used the SmartSearch from GetNameToCopyPreview and log it
                    if (originalName != importedGroup.Name && _logger.IsEnabled(LogLevel.Warning))
                    {
                        // The listed groups come from the pre-loop snapshot and do not include
                        // groups created during this run.
                        _logger.LogWarning(
                            "The group name \"{oldGroupName}\" has been replaced with \"{newGroupName}\". {logInfo}.\nExisting groups: {groups}.",
                            originalName,
                            tmpNewGroup.Name,
                            logInfo,
                            string.Join(";\n", groupsExist.Select(g => $"Name: \"{g.Name}\", Sid: \"{g.ActiveDirectorySid}\""))
                        );
                    }
                    else
                    {
                        // This branch is also taken when the name was replaced but Warning logging
                        // is disabled.
                        _logger.LogInformation("Imported group \"{groupName}\" created. {logInfo}.", tmpNewGroup.Name, logInfo);
                    }
                }
                else
                {
                    // A non-Success result is expected to carry an Exception here.
                    _logger.LogError(
                        "Error when creating group \"{groupName}\". {logInfo}.\nError: {error}.",
                        tmpNewGroup.Name, logInfo, result.Exception.Message);
                }

                // Skips the update path below, which applies only to groups matched by SID.
                continue;
            }


            // The matched group's own current name is removed so it does not count as a clash with
            // itself. For example, stored "Sales" with SID S1 and imported "Sales" with SID S1
            // keeps the name "Sales". List.Remove drops only the first equal entry.
            existingNames.Remove(tmpExistGroup.Name);
            importedGroup.Name = NamingHelper.GetNameToCopyPreview(importedGroup.Name, existingNames);

            // Updating an existing group
            var tmpUpdateGroup = tmpExistGroup with
            {
                Name = importedGroup.Name
            };
            // Add upper Connector criteria
            tmpUpdateGroup.Connectors.Add(ConnectorDto.FromId(userConnectorId));

            // The update keeps every stored field except Name and adds the connector.
            IOperationResult<UserGroupDto> tmpResultUpdate =
                await _userGroupService.UpdateUserGroupAsync(tmpExistGroup.Id, tmpUpdateGroup, cToken);
            tmpResult.Add(importedGroup, (TypeOperationResult.Update, tmpResultUpdate));
            // As in the create branch, cancellation is rethrown only after the result has been
            // recorded.
            if (tmpResultUpdate.Status == StatusOperation.Aborted) cToken.ThrowIfCancellationRequested();

            // On success the new name is reserved. On failure the old name stays out of the list,
            // so a later group in this run may be given it.
            if (tmpResultUpdate.Status == StatusOperation.Success)
            {
                existingNames.Add(tmpUpdateGroup.Name);
            }
            else
            {
                _logger.LogError(
                    "Error when updating group \"{groupName}\". {logInfo}.\nError: {error}.",
                    tmpUpdateGroup.Name, logInfo, tmpResultUpdate.Exception.Message);
            }

        }

        return tmpResult;
    }


    /// <inheritdoc />
    public async Task<ZaldeTec.Database.Entities.Group?> UpdateGroupByDomainPrincipalForConnectorAsync(string domainPrincipal, int userConnectorId,
        CancellationToken cToken = default)
    {
        // A null or empty principal returns null without querying the database.
        if (string.IsNullOrEmpty(domainPrincipal))
            return null;

        // Groups are matched by SID without connector criteria, as ImportGroupsAsync matches them;
        // SIDs compare case-insensitively.
        var sid = domainPrincipal.ToUpper();
        // The uppercase comparison is part of the query, and the first match is returned.
        // userConnectorId takes no part in the search and is used only in the warning.
        var group = await _dbContext.Groups
            .FirstOrDefaultAsync(g => g.ActiveDirectorySid != null && g.ActiveDirectorySid.ToUpper() == sid, cToken);

        if (group is null)
            _logger.LogWarning("No group with the SID \"{sid}\" imported by the connector ID \"{connectorId}\" was found.", domainPrincipal, userConnectorId);

        return group;
    }

    /// <inheritdoc />
    public async Task<(IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>))> ImportOneUserAsync(
        ActiveDirectoryUserData user, int userConnectorId, string? logInfo = null,
        CancellationToken cToken = default)
    {
        // Looks up the user first by the external login with provider "Active Directory" and the
        // SID as key, then falls back to the user name.
        var tmpGetUser = await _userManager.FindByLoginAsync("Active Directory", user.Sid);
        tmpGetUser ??= await _userManager.FindByNameAsync(user.Name);
        var changeType = tmpGetUser is not null ? ChangeType.Modified : ChangeType.Added;

        // This default text is used for standalone calls; ImportUsersAsync passes its own
        // numbering with batch details.
        logInfo ??= $"Number: 1 from 1. Connector ID: \"{userConnectorId}\"";
        logInfo += $". Change type: \"{NamingHelper.GetEnumDescriptionOrName(changeType)}\"";

        // Both strategies receive the same services, log text and cancellation token; the
        // existing-user strategy also gets the user found above. The choice stays in _userStrategy
        // for the caller to read.
        _userStrategy = tmpGetUser is not null
            ? new ImportExistUserStrategy(_dbContext, _userManager, _userGroupService, _userConnectorService, _directoriesService, tmpGetUser, user, userConnectorId, _userMediator, _userGroupRelationshipsService, _logger, logInfo, cToken)
            : new ImportNewUserStrategy(_dbContext, _userManager, _userGroupService, _userConnectorService, _directoriesService,
                user, userConnectorId, _userMediator, _userGroupRelationshipsService, _logger, logInfo, cToken);

        _logger.LogInformation("Started import user \"{userName}\". {logInfo}.", user.Name, logInfo);
        // DoImportUserAsync turns step exceptions into error results. Exceptions from the lookups
        // or strategy constructors are not caught here and reach the caller.
        var tmpResult = ((IActiveDirectoryData)user, (tmpGetUser is null ? TypeOperationResult.New : TypeOperationResult.Update, await DoImportUserAsync(_userStrategy)));

        return tmpResult;

    }


    /// <inheritdoc />
    public async Task<Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)>>
            ImportUsersAsync(IEnumerable<ActiveDirectoryUserData> users, int userConnectorId, bool isAuth = false,
                CancellationToken cToken = default)
    {
        var tmpResult = new Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)>();

        // The users are enumerated once, and every count and batch below is based on this list.
        var tmpUsers = users.ToList();

        // "Auth" refers to users loging in through a connector
        ProcessType tmpProcessType = isAuth && _ldapSettings.LazyImportDelayedAccess
            ? ProcessType.Background
            : ProcessType.Ordinary;

        // Default batch size configuration
        const int DefaultBatchSize = 50;
        // A zero or negative setting falls back to 50. For example, 120 users with a size of 50
        // give three batches of 50, 50 and 20.
        int batchSize = _ldapSettings.ImportBatchSize > 0 ? _ldapSettings.ImportBatchSize : DefaultBatchSize;
        // Splitting users into batches for optimization
        var batches = tmpUsers.Chunk(batchSize).ToList();
        int totalUsers = tmpUsers.Count;
        // Counts every attempted user across all batches, including users that failed.
        int processedUsers = 0;
        int currentBatch = 0;

        _logger.LogInformation(
            "Starting import of {TotalUsers} users in {BatchCount} batches (batch size: {BatchSize}). " +
            "Connector ID: {ConnectorId}.",
            totalUsers, batches.Count, batchSize, userConnectorId);

        // Processing each batch in its own transaction
        foreach (var batch in batches)
        {
            currentBatch++;

            // Inform if something goes wrong
            Exception? tmpBatchException = null;
            // Set when the connector disappears mid-batch. It ends this batch and every remaining
            // batch.
            bool tmpConnectorDeleted = false;
            // Successful users are held here so notifications go out only after the whole batch
            // has passed, just before commit.
            var tmpSuccessfulUsers = new List<(ZaldeTecUser User, ChangeType ChangeType)>();

            _logger.LogInformation(
                "Starting batch {BatchNumber}/{TotalBatches}. Connector ID: {ConnectorId}.",
                currentBatch, batches.Count, userConnectorId);

            // AsyncFlow lets the ambient transaction follow the awaits inside. Work enlisted in it
            // is committed only by Complete, and leaving the block any other way rolls it back.
            using (var tmpTransaction = new TransactionScope(
                TransactionScopeOption.Required,
                new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TimeSpan.FromMinutes(60)
                },
                TransactionScopeAsyncFlowOption.Enabled))
            {
                try
                {
                    foreach (var user in batch)
                    {
                        // Incremented before the import so the numbering reflects the attempt,
                        // whatever the outcome.
                        processedUsers++;
                        string logInfo = $"Number: {processedUsers} from {totalUsers}. " +
                                       $"Batch: {currentBatch}/{batches.Count}. Connector ID: \"{userConnectorId}\"";

                        (IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)) tmpImportResult;
                        try
                        {
                            // The log text passed in already holds the batch position;
                            // ImportOneUserAsync appends the change type to its own copy.
                            tmpImportResult = await ImportOneUserAsync(user, userConnectorId, logInfo, cToken);
                        }
                        catch (UserConnectorReferenceNotFoundConnectorException tmpExc)
                        {
                            _logger.LogError(
                                tmpExc,
                                "Import failed: Connector was deleted during the process");

                            // Writes a security audit record of the failed import against the
                            // connector Id before the batch is abandoned.
                            await _auditService.AddSecurityAuditRecordAsync(
                                LoggableActions.SecurityLoggableAction.UserConnectorImportFromActiveDirectoryUserNotFoundExistConnectorException,
                                ImportanceLevel.Error,
                                "UserConnector",
                                null,
                                userConnectorId.ToString(),
                                null,
                                "Failed",
                                "Import failed: Connector was deleted during the process");

                            tmpConnectorDeleted = true;
                            // Leaves the user loop only; the check after the loop then leaves the
                            // batch loop as well.
                            break;
                        }

                        // Depends on ImportOneUserAsync having just replaced _userStrategy for
                        // this user.
                        var changeType = _userStrategy is ImportExistUserStrategy ? ChangeType.Modified : ChangeType.Added;
                        logInfo += $". Change type: \"{NamingHelper.GetEnumDescriptionOrName(changeType)}\"";
                        // Dictionary.Add throws if an equal key is already present. That exception
                        // falls into the batch catch and rolls the batch back.
                        tmpResult.Add(tmpImportResult.Item1, tmpImportResult.Item2);

                        // Only add success
                        if (tmpImportResult.Item2.Item2.Status != StatusOperation.Success)
                        {
                            _logger.LogError(tmpImportResult.Item2.Item2.Exception,
                                "Failed import user \"{userName}\". {logInfo}.",
                                user.Name, logInfo);

                            // A database error anywhere in the inner exception chain stops the
                            // batch. Any other failure only skips this user and the batch goes on.
                            if (IsDatabaseException(tmpImportResult.Item2.Item2.Exception))
                            {
                                tmpBatchException = tmpImportResult.Item2.Item2.Exception;
                                _logger.LogError(
                                    "Database error detected. Current batch {BatchNumber}/{TotalBatches} " +
                                    "will be rolled back and processing will continue from the next batch. Details: {dbErrorDetails}",
                                    currentBatch, batches.Count,
                                    GetDatabaseErrorDetails(tmpImportResult.Item2.Item2.Exception));
                                // Leaves the user loop; the rethrow after the loop sends control
                                // into the batch catch.
                                break;
                            }

                            // A failed user gets no audit log and no notification.
                            continue;
                        }

                        // Saving an audit
                        _auditService.AddUserAuditLogs(tmpImportResult.Item2.Item2.Result!, changeType);

                        // Collected for notification after the loop; the user is added to this
                        // list only after its audit log has been written.
                        tmpSuccessfulUsers.Add((tmpImportResult.Item2.Item2.Result!, changeType));

                        _logger.LogInformation("Finished import user \"{userName}\". {logInfo}.", user.Name, logInfo);

                    }

                    // Leaves the using block without Complete, so the batch's enlisted work is
                    // rolled back. The finally block still clears the tracker, and the final
                    // summary log still runs.
                    if (tmpConnectorDeleted)
                    {
                        _logger.LogWarning(
                            "Connector was deleted during import. Aborting remaining batches.");
                        break;
                    }

                    if (tmpBatchException != null)
                    {
                        // The wrapping exception routes control into the catch below, which
                        // records errors for the untouched users of the batch.
                        throw new Exception(
                            $"Batch {currentBatch}/{batches.Count} stopped because of database error. " +
                            $"Details: {GetDatabaseErrorDetails(tmpBatchException)}",
                            tmpBatchException);
                    }

                    // Notify about successfully imported users
                    foreach (var (user, changeType) in tmpSuccessfulUsers)
                    {
                        // Notifications run inside the transaction before Complete. A failing
                        // notification throws into the catch and rolls back the whole batch.
                        await _userMediator.Notify(new UserNotifyDto(user, changeType), tmpProcessType, cToken);
                    }
                    

                    // Commit the transaction for this batch
                    tmpTransaction.Complete();
                    // This log runs only after Complete, when the batch's commit has been
                    // requested.
                    _logger.LogInformation(
                        "Batch {BatchNumber}/{TotalBatches} completed successfully. " +
                        "Users processed: {ProcessedCount}/{TotalUsers}.",
                        currentBatch, batches.Count, processedUsers, totalUsers);
                }
                catch (Exception tmpBatchEx)
                {
                    // Catches the rethrown database error, a failed notification, a duplicate key
                    // and any other exception raised in this batch.
                    _logger.LogError(
                        tmpBatchEx,
                        "Batch {BatchNumber}/{TotalBatches} failed. Transaction rolled back. " +
                        "Users in this batch will not have access rules. Continuing with next batch.",
                        currentBatch, batches.Count);

                    // Recording failures for the entire batch
                    foreach (var user in batch)
                    {
                        // Users already recorded keep their own result, including successes whose
                        // work was just rolled back. Only users not yet reached get the batch
                        // exception.
                        if (!tmpResult.ContainsKey(user))
                        {
                            // Users without their own result are all marked New, whether or not
                            // they already existed.
                            tmpResult[user] = (
                                TypeOperationResult.New,
                                OperationResult.Error<ZaldeTecUser>(tmpBatchEx));
                        }
                    }

                }
                finally
                {
                    // Clear the context's tracking of entities after this batch
                    // To ensure Marked as Deleted entities are not saved repeatedly from The DbContext cache
                    _dbContext.ChangeTracker.Clear();
                }

            }

        }

        _logger.LogInformation(
            "Import completed. Total users processed: {ProcessedCount}/{TotalUsers}.",
            processedUsers, totalUsers);

        return tmpResult;
    }

    /// <summary>
    /// Check for database-related exceptions
    /// </summary>
    private static bool IsDatabaseException(Exception exception)
    {
        // Walks the InnerException chain. For example, Exception → DbUpdateException →
        // PostgresException returns true at the second level. Any TimeoutException also counts,
        // whatever its source.
        Exception? current = exception;

        while (current is not null)
        {
            if (current is PostgresException ||
                current is NpgsqlException ||
                current is DbUpdateException ||
                current is TimeoutException)
            {
                return true;
            }

            current = current.InnerException;
        }

        return false;
    }

    /// <summary>
    /// Collects technical details from the full exception chain
    /// </summary>
    private static string GetDatabaseErrorDetails(Exception exception)
    {
        // Describes each level of the chain, outermost first, joined by " | ". For example:
        // "Type=DbUpdateException, Message=... | Type=PostgresException, SqlState=..., ...".
        var tmpBuilder = new StringBuilder();
        Exception? tmpCurrent = exception;

        while (tmpCurrent is not null)
        {
            if (tmpBuilder.Length > 0)
            {
                tmpBuilder.Append(" | ");
            }

            switch (tmpCurrent)
            {
                // PostgresException derives from NpgsqlException, so this case must come before
                // the NpgsqlException case to get the detailed SQL fields.
                case PostgresException tmpPostgresException:
                    tmpBuilder.Append(
                        $"Type={tmpPostgresException.GetType().Name}, SqlState={tmpPostgresException.SqlState}, " +
                        $"Message={tmpPostgresException.MessageText}, " +
                        $"Detail={tmpPostgresException.Detail}, Schema={tmpPostgresException.SchemaName}, " +
                        $"Table={tmpPostgresException.TableName}, Constraint={tmpPostgresException.ConstraintName}, " +
                        $"Where={tmpPostgresException.Where}");
                    break;
                case NpgsqlException tmpNpgsqlException:
                    tmpBuilder.Append(
                        $"Type={tmpNpgsqlException.GetType().Name}, Message={tmpNpgsqlException.Message}");
                    break;
                case DbUpdateException tmpDbUpdateException:
                    tmpBuilder.Append(
                        $"Type={tmpDbUpdateException.GetType().Name}, Message={tmpDbUpdateException.Message}");
                    break;
                case TimeoutException tmpTimeoutException:
                    tmpBuilder.Append(
                        $"Type={tmpTimeoutException.GetType().Name}, Message={tmpTimeoutException.Message}");
                    break;
                // Plain wrapper exceptions, such as the one thrown per batch above, are reported
                // with just their type and message.
                default:
                    tmpBuilder.Append($"Type={tmpCurrent.GetType().Name}, Message={tmpCurrent.Message}");
                    break;
            }

            // Only the single InnerException is followed, so an AggregateException contributes its
            // first inner exception only.
            tmpCurrent = tmpCurrent.InnerException;
        }

        return tmpBuilder.ToString();
    }

    /// <summary>
    /// Import single user from LDAP
    /// </summary>
    private static async Task<IOperationResult<ZaldeTecUser>> DoImportUserAsync([NotNull] BaseImportUsersStrategy userStrategy)
    {
        // Runs nine strategy steps in a fixed order. The first step that is not complete ends the
        // import with an error built from its Error text, and later steps do not run. Earlier
        // steps are not undone here.
        try
        {
            var tmp = await userStrategy.DoImportEvvivioUserAsync();
            if (!tmp.IsComplete)
            {
                return OperationResult.Error<ZaldeTecUser>(
                    new Exception(tmp.Error));
            }

            //2. User groups
            tmp = await userStrategy.DoImportGroupsUserAsync();
            if (!tmp.IsComplete)
            {
                return OperationResult.Error<ZaldeTecUser>(
                    new Exception(tmp.Error));
            }

            //3. Login
            tmp = await userStrategy.DoImportLoginAsync();
            if (!tmp.IsComplete)
            {
                return OperationResult.Error<ZaldeTecUser>(
                    new Exception(tmp.Error));
            }

            //3.1 Auth provider
            tmp = await userStrategy.DoImportAuthClaimAsync();
            if (!tmp.IsComplete)
            {
                return OperationResult.Error<ZaldeTecUser>(
                    new Exception(tmp.Error));
            }

            //4. External Hierarchy
            tmp = await userStrategy.DoImportExternalHierarchyAsync();
            if (!tmp.IsComplete)
            {
                return OperationResult.Error<ZaldeTecUser>(
                    new Exception(tmp.Error));
            }

            //4. External Name
            tmp = await userStrategy.DoImportExternalNameAsync();
            if (!tmp.IsComplete)
            {
                return OperationResult.Error<ZaldeTecUser>(
                    new Exception(tmp.Error));
            }


            //5. User personal directory       
            tmp = await userStrategy.DoImportUserPersonalDirectoryAsync();
            if (!tmp.IsComplete)
            {
                return OperationResult.Error<ZaldeTecUser>(
                    new Exception(tmp.Error));
            }

            //6. User connector references
            tmp = await userStrategy.DoImportReferencesConnectorAsync();
            if (!tmp.IsComplete)
            {
                return OperationResult.Error<ZaldeTecUser>(
                    new Exception(tmp.Error));
            }

            //7. Activate user
            tmp = await userStrategy.DoImportActivateUserAsync();
            // The strategy's result is returned only when every step, including activation, has
            // completed.
            return tmp.IsComplete
                ? userStrategy.GetResult()
                : OperationResult.Error<ZaldeTecUser>(
                    new Exception(tmp.Error));
        }
        catch (Exception exp)
        {
            // Any exception thrown by a step, including a cancellation, is returned as an error
            // result instead of being thrown.
            return OperationResult.Error<ZaldeTecUser>(exp);
        }
    }


}
