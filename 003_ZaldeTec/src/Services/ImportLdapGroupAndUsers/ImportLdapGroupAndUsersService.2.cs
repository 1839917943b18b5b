/*
 * Imports directory groups and users from an LDAP connector into the application's user groups and
 * identity users. Groups are matched by SID and then created or updated. Their names are made
 * unique against the names already taken, and the connector id is attached. Users are matched by
 * their "Active Directory" external login, then by user name. A strategy object chosen for each
 * user runs a fixed chain of import steps in DoImportUserAsync, which stops at the first failing
 * step. ImportUsersAsync gives each user its own ambient transaction and reads the strategy field
 * that ImportOneUserAsync has just set.
 */
using AutoMapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.UserContext.Constants;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.ImportLdapGroupAndUsers.Strategies;
using ZaldeTec.Services.Interfaces;
using System.Transactions;
using ZaldeTec.DTOs;

namespace ZaldeTec.Services.ImportLdapGroupAndUsers;

public sealed class ImportLdapGroupAndUsersService : IImportGroupAndUsersService
{
    private readonly IMapper _mapper;

    private readonly UserManager<ZaldeTecUser> _userManager;

    private readonly IUserGroupService<UserGroupDto> _userGroupService;

    private readonly IUserConnectorService<LdapUserConnector> _userConnectorService;

    private readonly DirectoriesService _directoriesService;

    /// <summary>
    /// Set by each ImportOneUserAsync call and read by ImportUsersAsync right after that call
    /// returns, to tell an edited user from a new one.
    /// </summary>
    private BaseImportUsersStrategy _userStrategy;

    private readonly IUserMediator _userMediator;

    private readonly IUserGroupRelationshipsService _userGroupRelationshipsService;

    private readonly IAuditService _auditService;

    private readonly ZaldeTecDatabaseContext _dbContext;

    private readonly ILogger<ImportLdapGroupAndUsersService> _logger;

    /// <summary>
    /// Only LazyImportDelayedAccess is read here, to choose the notification process type for users
    /// imported during authentication.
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
        IOptions<LdapSettings> ldapSettings
    )
    {
        _mapper = mapper;
        _userManager = userManager;
        _userMediator = userMediator;
        _userGroupRelationshipsService = userGroupRelationshipsService;
        _userGroupService = userGroupService;
        _userConnectorService = userConnectorService;
        _directoriesService = directoriesService;
        _userGroupRelationshipsService = userGroupRelationshipsService;
        _auditService = auditService;
        _dbContext = dbContext;
        _logger = logger;
        // The settings value is taken once at construction, so later option changes don't reach
        // this instance.
        _ldapSettings = ldapSettings.Value;
    }

    /// <summary>
    /// Imports a single group: looks it up by SID, then creates or updates it. It returns the input
    /// group paired with the kind of operation and its result.
    /// </summary>
    public async Task<(IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>))> ImportOneGroupAsync(
        ActiveDirectoryGroupData group,
        int userConnectorId,
        CancellationToken cToken = default)
        
    {
        UserGroupDto existGroup = null;
        var result = await _userGroupService.GetUserGroupBySidNameAsync(group.Sid, cToken);
        
        // Completed takes the found group, which may be null when none matches. Error returns at
        // once, reported as New with the lookup's failing result. Any other status leaves
        // existGroup null, so the group is created.
        switch (result.Status)
        {
            case StatusOperation.Completed:
                existGroup = result.Result;
                break;
            case StatusOperation.Error:
                return ((IActiveDirectoryData)group, (TypeOperationResult.New, result));
        }

        if (existGroup == null)
        {
            
            var data = _mapper.Map<ActiveDirectoryGroupData, UserGroupDto>(group);
            
            // The connector entry carries only the connector id, with a default Type and an empty
            // Name.
            data.Connectors.Add(new ConnectorDto
            {
                Id = userConnectorId,
                Type = default,
                Name = "",
            });
            
            var createGroupResult = await _userGroupService.CreateUserGroupAsync(data, cToken);
            
            return ((IActiveDirectoryData)group, (TypeOperationResult.New, createGroupResult));
        }
        
        // Only the name is refreshed from the directory; every other field keeps the stored
        // group's values.
        var newData = existGroup with
        {
            Name = group.Name
        };
        newData.Connectors.Add(new ConnectorDto
        {
            Id = userConnectorId,
            Type = default,
            Name = "",
        });
        
        // The update is addressed by the stored group's Id, not by the SID.
        var updateGroupResult = await _userGroupService.UpdateUserGroupAsync(
            existGroup.Id,
            newData,
            cToken
        );
        
        return ((IActiveDirectoryData)group, (TypeOperationResult.Update, updateGroupResult));
    }

    /// <summary>
    /// Imports a batch of groups against a single snapshot of all existing groups. With an empty
    /// input it returns an empty dictionary without querying anything.
    /// </summary>
    public async Task<Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)>>
        ImportGroupsAsync(IEnumerable<ActiveDirectoryGroupData> groups, int userConnectorId,
            CancellationToken cToken = default)
    {
        var result = new Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)>();

        if (groups.Any())
        {
            var existUserGroupsResult = await _userGroupService.GetAllUserGroupsAsync(
                ct: cToken);
            var operationStatus = existUserGroupsResult.Status;
            switch (operationStatus)
            {
                // On a failed fetch the result holds exactly one entry, keyed by the first input
                // group, and no group is imported.
                case StatusOperation.Error:
                    result.Add(groups.FirstOrDefault()!,
                        (TypeOperationResult.New, OperationResult.Error<UserGroupDto>(existUserGroupsResult.Exception)));
                    return result;
                // InProgress only throws if cancellation has been requested. Otherwise the loop
                // runs on whatever Result holds.
                case StatusOperation.InProgress:
                    cToken.ThrowIfCancellationRequested();
                    break;
            }

            var existUserGroups = existUserGroupsResult.Result;

            // The list of taken names changes during the loop, so a group handled later avoids any
            // name given to an earlier group in the same batch.
            var existingGroupNames = existUserGroups.Select(g => g.Name).ToList();

            var groupNumber = 0;
            foreach (var importedGroup in groups)
            {
                // The match uses the snapshot taken before the loop, so groups created in this
                // batch are never found here.
                var existUserGroup = existUserGroups.FirstOrDefault(f => f.ActiveDirectorySid == importedGroup.Sid);
                var groupType = existUserGroup is not null
                    ? ChangeType.Edit
                    : ChangeType.New;

                groupNumber++;
                // groups.Count() enumerates the input again on each iteration.
                var logInfo = $"Number: {groupNumber} from {groups.Count()}. Connector ID: \"{userConnectorId}\". " +
                              $"Change type: \"{groupType.GetEnumDescriptionOrName()}\"";

                switch (existUserGroup)
                {
                    case null:
                    {
                        // The original name is kept so a rename can be detected and logged after
                        // creation.
                        var originalGroupName = importedGroup.Name;
                        // The imported object's Name is overwritten in place. The caller's object
                        // and the result key therefore carry the adjusted name.
                        importedGroup.Name =
                            NamingHelper.GetNameToCopyPreview(importedGroup.Name, existingGroupNames);
                        var groupForCreate = _mapper.Map<ActiveDirectoryGroupData, UserGroupDto>(importedGroup);

                        groupForCreate.Connectors.Add(ConnectorDto.FromId(userConnectorId));

                        var createOperation = await _userGroupService.CreateUserGroupAsync(groupForCreate, cToken);
                        // Dictionary.Add throws if the same group key occurs twice in the input.
                        result.Add(importedGroup, (TypeOperationResult.New, createOperation));

                        // Only a created group claims its name. A failed create leaves the name
                        // free for later groups.
                        if (createOperation.Status == StatusOperation.Completed)
                        {
                            existingGroupNames.Add(groupForCreate.Name);
                            // When a rename happened but Warning logging is disabled, the
                            // information message below is written instead.
                            if (originalGroupName != importedGroup.Name && _logger.IsEnabled(LogLevel.Warning))
                            {
                                _logger.LogWarning(
                                    "The group name \"{oldGroupName}\" has been replaced with \"{newGroupName}\". {logInfo}.\nExisting groups: {groups}.",
                                    originalGroupName, groupForCreate.Name, logInfo,
                                    string.Join(";\n", existUserGroups.Select(g => $"Name: \"{g.Name}\", Sid: \"{g.ActiveDirectorySid}\"")));
                            }
                            else
                            {
                                _logger.LogInformation(
                                    "Imported group \"{groupName}\" created. {logInfo}.",
                                    groupForCreate.Name, logInfo
                                );
                            }
                        }
                        else
                        {
                            // A non-completed operation is expected to carry an Exception; its
                            // Message is logged.
                            _logger.LogError(
                                "Error when creating group \"{groupName}\". {logInfo}.\nError: {error}.",
                                groupForCreate.Name, logInfo,
                                createOperation.Exception.Message
                            );
                        }
                        break;
                    }
                    default:
                    {
                        // The group's own current name is freed first, so an unchanged name such
                        // as "Sales" does not collide with itself and stays "Sales".
                        existingGroupNames.Remove(existUserGroup.Name);
                        importedGroup.Name =
                            NamingHelper.GetNameToCopyPreview(importedGroup.Name, existingGroupNames);
                        var groupForUpdate = existUserGroup with
                        {
                            Name = importedGroup.Name
                        };
                        groupForUpdate.Connectors.Add(ConnectorDto.FromId(userConnectorId));
                        
                        var updateOperation = await _userGroupService.UpdateUserGroupAsync(
                            existUserGroup.Id, 
                            groupForUpdate, 
                            cToken);
                        result.Add(importedGroup, (TypeOperationResult.Update, updateOperation));
                        if (updateOperation.Status == StatusOperation.Completed)
                        {
                            // A successful update claims the new name again. A failed one leaves
                            // the old name removed from the list.
                            existingGroupNames.Add(groupForUpdate.Name);
                        }
                        else
                        {
                            _logger.LogError(
                                "Error when updating group \"{groupName}\". {logInfo}.\nError: {error}.",
                                groupForUpdate.Name, logInfo,
                                updateOperation.Exception.Message
                            );
                        }
                        break;
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Imports a single user by picking the existing-user or new-user strategy and running the step
    /// chain. It reports Update when a user was found and New otherwise.
    /// </summary>
    public async Task<(IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>))> ImportOneUserAsync(
        ActiveDirectoryUserData user, int userConnectorId, string logInfo = null,
        CancellationToken cToken = default)
    {
        // The SID is looked up as the provider key of the "Active Directory" external login.
        // Matching by user name is only the fallback.
        var existUser = await _userManager.FindByLoginAsync("Active Directory", user.Sid);
        if (existUser == null)
        {
            existUser = await _userManager.FindByNameAsync(user.Name);
        }
        
        var userChangeType = (existUser != null ? ChangeType.Edit : ChangeType.New).GetEnumDescriptionOrName();
        
        // A standalone call gets a default position of 1 of 1. Batch callers pass their own
        // numbering.
        logInfo ??= $"Number: 1 from 1. Connector ID: \"{userConnectorId}\"";
        logInfo += $". Change type: \"{userChangeType}\"";

        // The existing-user strategy also receives the found user. Both strategies share the same
        // services, log text and cancellation token.
        _userStrategy = existUser != null
            ? new ImportExistUserStrategy(_dbContext, _userManager, _userGroupService, _userConnectorService,
                _directoriesService, existUser, user, userConnectorId, _userMediator, _userGroupRelationshipsService,
                _logger, logInfo, cToken)
            : new ImportNewUserStrategy(_dbContext, _userManager, _userGroupService, _userConnectorService,
                _directoriesService, user, userConnectorId, _userMediator, _userGroupRelationshipsService, _logger,
                logInfo, cToken);

        _logger.LogInformation("Started import user \"{userName}\". {logInfo}.", user.Name, logInfo);
        // Exceptions thrown by a step are turned into an error result by DoImportUserAsync.
        // Exceptions from the lookups above reach the caller.
        return (user, (existUser != null
            ? TypeOperationResult.Update
            : TypeOperationResult.New, await DoImportUserAsync(_userStrategy)));
    }

    /// <summary>
    /// Imports users one by one, each in its own transaction. It returns a result per user
    /// processed and stops the whole batch when the connector disappears.
    /// </summary>
    public async Task<Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)>>
        ImportUsersAsync(IEnumerable<ActiveDirectoryUserData> users, int userConnectorId, bool isAuth = false,
            CancellationToken cToken = default)
    {
        // The input is materialised once, so it is enumerated a single time and counted cheaply
        // for the log text.
        var importUsers = users.ToList();
        var result = new Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)>();
        var userNumber = 0;
        foreach (var importedUser in importUsers)
        {
            // Async flow is enabled so the ambient ReadCommitted transaction survives the awaits
            // in the import steps. A scope that is disposed without Complete rolls back that
            // user's changes.
            using var scope = new TransactionScope(TransactionScopeOption.Required,
                new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted
                },
                TransactionScopeAsyncFlowOption.Enabled);
            
            userNumber++;
            var logInfo = $"Number: {userNumber} from {importUsers.Count}. Connector ID: \"{userConnectorId}\"";
            (IActiveDirectoryData, (TypeOperationResult, IOperationResult<ZaldeTecUser>)) importOneUser;
            try
            {
                importOneUser = await ImportOneUserAsync(importedUser, userConnectorId, logInfo, cToken);
            }
            catch (UserConnectorReferenceNotFoundConnectorException e)
            {
                // Disposing before the audit call ends the transaction first, so the audit record
                // is not written inside the rolled-back scope.
                scope.Dispose();
                _logger.LogError(e, "Import failed: Connector was deleted during the process");
                await _auditService.AddSecurityAuditRecordAsync(action: LoggableActions.SecurityLoggableAction.IMPORT_FAILED, 
                    importance: ImportanceLevel.High, 
                    entity: "UserConnector",
                    connectorId: userConnectorId.ToString(), 
                    status: "Failed", 
                    message: "Import failed: Connector was deleted during the process");
                    
                // A deleted connector ends the loop. Users already imported stay committed and
                // their results are returned.
                break;
            }

            // This relies on ImportOneUserAsync having just replaced _userStrategy for this user.
            var userType =  _userStrategy is ImportExistUserStrategy 
                ? ChangeType.Edit 
                : ChangeType.New;
            
            logInfo += $". Change type: \"{userType.GetEnumDescriptionOrName()}\"";
            
            result.Add(importOneUser.Item1, importOneUser.Item2);

            // A failed user is logged and skipped. Its scope is disposed at the end of the
            // iteration without Complete, so its partial changes roll back and the next user still
            // runs.
            if (importOneUser.Item2.Item2.Status != StatusOperation.Completed)
            {
                _logger.LogError(
                    importOneUser.Item2.Item2.Exception,
                    "Failed import user \"{userName}\". {logInfo}.",
                    importedUser.Name, logInfo
                );
                continue;
            }

            // Auditing and notification run inside the transaction, before Complete.
            _auditService.AddUserAuditLogs(importOneUser.Item2.Item2.Result, userType);
            await _userMediator.Notify(
                new UserNotifyDto(importOneUser.Item2.Item2.Result, userType),
                isAuth && _ldapSettings.LazyImportDelayedAccess ? ProcessType.OnlyDelayedAccess : ProcessType.Full,
                cToken);

            // Complete marks the scope to commit when it is disposed at the end of the iteration.
            scope.Complete();
            _logger.LogInformation(
                "Finished import user \"{userName}\". {logInfo}.",
                importedUser.Name, logInfo
            );
        }

        return result;
    }

    /// <summary>
    /// Runs the strategy's nine steps in a fixed order and returns the first failing step's Error
    /// wrapped in an exception. It returns the strategy's result only if every step passes.
    /// </summary>
    private static async Task<IOperationResult<ZaldeTecUser>> DoImportUserAsync(
        [System.Diagnostics.CodeAnalysis.NotNull]BaseImportUsersStrategy userStrategy)
    {
        try
        {
            switch (await userStrategy.DoImportEvvivioUserAsync())
            {
                // The property pattern matches only a non-null result whose IsComplete is false. A
                // null step result falls through and counts as success.
                case {IsComplete: false, Error: var error}:
                    return OperationResult.Error<ZaldeTecUser>(new Exception(error));
            }
            
            switch (await userStrategy.DoImportGroupsUserAsync())
            {
                case {IsComplete: false, Error: var error}:
                    return OperationResult.Error<ZaldeTecUser>(new Exception(error));
            }
            
            switch (await userStrategy.DoImportLoginAsync())
            {
                case {IsComplete: false, Error: var error}:
                    return OperationResult.Error<ZaldeTecUser>(new Exception(error));
            }
            
            switch (await userStrategy.DoImportAuthClaimAsync())
            {
                case {IsComplete: false, Error: var error}:
                    return OperationResult.Error<ZaldeTecUser>(new Exception(error));
            }
            
            switch (await userStrategy.DoImportExternalHierarchyAsync())
            {
                case {IsComplete: false, Error: var error}:
                    return OperationResult.Error<ZaldeTecUser>(new Exception(error));
            }
            
            switch (await userStrategy.DoImportExternalNameAsync())
            {
                case {IsComplete: false, Error: var error}:
                    return OperationResult.Error<ZaldeTecUser>(new Exception(error));
            }
            
            switch (await userStrategy.DoImportUserPersonalDirectoryAsync())
            {
                case {IsComplete: false, Error: var error}:
                    return OperationResult.Error<ZaldeTecUser>(new Exception(error));
            }
            
            switch (await userStrategy.DoImportReferencesConnectorAsync())
            {
                case {IsComplete: false, Error: var error}:
                    return OperationResult.Error<ZaldeTecUser>(new Exception(error));
            }
            
            switch (await userStrategy.DoImportActivateUserAsync())
            {
                case {IsComplete: false, Error: var error}:
                    return OperationResult.Error<ZaldeTecUser>(new Exception(error));
            }

            // Reached only after all steps, ending with user activation, have passed.
            return userStrategy.GetResult();

        }
        catch (Exception e)
        {
            // Any exception from a step becomes an error result instead of propagating, so the
            // batch caller treats it like an ordinary failed user.
            return OperationResult.Error<ZaldeTecUser>(e);
        }
    }
}
