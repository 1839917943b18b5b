/*
 * Applies an imported directory record to a user who already exists in the database, with one
 * import step per overridden method. Each step reads the imported data from _importUser and writes
 * to _existUser through UserManager, the database context or the injected services. It then logs
 * the outcome and reports success by delegating to the base method, or failure through a result
 * that carries a message. Only DoImportEvvivioUserAsync can replace _existUser, when its
 * concurrency retry reloads the row. Any step run after that, and GetResult, then see the reloaded
 * instance.
 */
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using Polly;

namespace ZaldeTec.Services.ImportLdapGroupAndUsers.Strategies;

public sealed class ImportExistUserStrategy : BaseImportUsersStrategy
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly IUserGroupService<DTOs.UserGroupDTOs.UserGroupDto> _userGroupService;
    private readonly IUserConnectorService<ZALDETEC.ExternalUserImport.DTO.LdapUserConnector> _userConnectorService;
    private readonly DirectoriesService _directoriesService;
    /// <summary>
    /// Not readonly because the retry in DoImportEvvivioUserAsync swaps in a freshly loaded,
    /// untracked copy.
    /// </summary>
    private ZaldeTecUser _existUser;
    private readonly ActiveDirectoryUserData _importUser;
    /// <summary>
    /// Id of the connector the user is imported through; used to check for and add the
    /// user-connector reference.
    /// </summary>
    private readonly int _userConnectorId;
    private readonly IUserMediator _userMediator;

    private readonly IUserGroupRelationshipsService _userGroupRelationshipsService;
    private readonly ILogger<ImportLdapGroupAndUsersService> _logger;
    /// <summary>
    /// Appended to every log message of this strategy as context for the import run.
    /// </summary>
    private readonly string _logInfo;

    public ImportExistUserStrategy(ZaldeTecDatabaseContext dbContext, 
        UserManager<ZaldeTecUser> userManager,
        IUserGroupService<DTOs.UserGroupDTOs.UserGroupDto> userGroupService,
        IUserConnectorService<ZALDETEC.ExternalUserImport.DTO.LdapUserConnector> userConnectorService,
        DirectoriesService directoriesService,
        ZaldeTecUser existUser,
        ActiveDirectoryUserData importUser,
        int userConnectorId,
        IUserMediator userMediator,
        IUserGroupRelationshipsService userGroupRelationshipsService,
        ILogger<ImportLdapGroupAndUsersService> logger,
        string logInfo,
        CancellationToken cToken = default)
    {
        _dbContext = dbContext;
        _userManager = userManager;
        _userGroupService = userGroupService;
        _userConnectorService = userConnectorService;
        _directoriesService = directoriesService;
        _existUser = existUser;
        _importUser = importUser;
        _userConnectorId = userConnectorId;
        CToken = cToken;
        
        _userMediator = userMediator;
        _userGroupRelationshipsService = userGroupRelationshipsService;
        _logger = logger;
        _logInfo = logInfo;
    }

    public override async Task<ResultImportUserStrategy> DoImportAuthClaimAsync()
    {
        // The helper's outcome is not inspected; the step reports success once the claim update
        // returns.
        var claimHelper = new UserClaimsHelper(_userManager, _existUser);
        await claimHelper.UpdateActiveDirectoryAuthClaim(true);
        
        return await base.DoImportAuthClaimAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportLoginAsync()
    {
        // Logic when import user
        var userLogins = await _userManager.GetLoginsAsync(_existUser);

        // A login counts as already present only when both the provider name and the Sid match. In
        // that case nothing is written and the step succeeds.
        if (userLogins.Any(l => l.ProviderKey == _importUser.Sid && l.LoginProvider == "Active Directory"))
        {
            _logger.LogInformation("Required registration data from the user \"{userName}\" already exists. Sid: \"{sid}\". {logInfo}.",
                _importUser.Name, _importUser.Sid, _logInfo);

            return await base.DoImportLoginAsync();
        }

        // The imported name becomes the display name stored on the new login record.
        var resultLoginCreate = await _userManager.AddLoginAsync(_existUser,
            new UserLoginInfo("Active Directory", _importUser.Sid, _importUser.Name));

        // Errors are joined with a semicolon and newline for the log, but with a space for the
        // returned message.
        if (!resultLoginCreate.Succeeded)
        {
            _logger.LogError("Error when trying to save the user \"{userName}\" login info. {logInfo}.\nErrors: {errors}.",
                _importUser.Name, _logInfo, string.Join(";\n", resultLoginCreate.Errors.Select(s => s.Description)));

            return new ResultImportUserStrategy(
                ImportUserOperationEnum.DoImportLogin, 
                string.Join(" ", resultLoginCreate.Errors.Select(s => s.Description)));
        }

        // userLogins was read before AddLoginAsync, and a login with this Sid already returned
        // above. So any Active Directory login found here has a different Sid. The new login is
        // kept and only a warning is logged.
        if (userLogins.Any(l => l.LoginProvider == "Active Directory"))
        {
            _logger.LogWarning("From the user \"{userName}\" there are already other login info. Existing sid: \"{sid}\". {logInfo}.",
                _importUser.Name, _importUser.Sid, _logInfo);
        }

        _logger.LogInformation("Login info for user \"{userName}\" saved. Sid: \"{sid}\". {logInfo}.",
            _importUser.Name, _importUser.Sid, _logInfo);

        return await base.DoImportLoginAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportEvvivioUserAsync()
    {
        // The duplicate-email check is skipped for an empty import email. It excludes the user
        // being updated and compares case-insensitively by lowering both sides.
        if (!string.IsNullOrEmpty(_importUser.Email)
            && await _userManager.Users.AnyAsync(a =>
                a.Id != _existUser.Id
                && a.NormalizedEmail!.ToLower() == _importUser.Email.ToLower(), CToken))
        {
            _logger.LogError("Error when creating user \"{userName}\". Other user with email \"{email}\" already exists. {logInfo}.",
                _importUser.Name, _importUser.Email, _logInfo);
            return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportEvvivioUser,
                $"Пользователь с email {_importUser.Email} уже существует");
        }

        // Logic when import user in evvivio
        _existUser.UserName = _importUser.Name;
        _existUser.DisplayName = _importUser.DisplayName;
        _existUser.Email = _importUser.Email;

        // RetryAsync(1) allows one retry, so the save runs at most twice. Before the retry, the
        // tracked entity is detached and replaced by an untracked copy reloaded from the database,
        // which the second Update call then attaches.
        var policy = Policy.Handle<DbUpdateConcurrencyException>().RetryAsync(1, async (exception, retryCount, context) =>
        {
            // Detaching first lets Update attach the reloaded instance with the same key without a
            // tracking conflict in the context.
            _dbContext.Entry(_existUser).State = EntityState.Detached;
            var reloadedUser = await _dbContext.Users.AsNoTracking().FirstAsync(x => x.Id == _existUser.Id, CToken);
            _existUser = reloadedUser;
        });

        try
        {
            await policy.ExecuteAsync(async () =>
            {
                // Update marks the whole entity as modified, so every column is written, not only
                // the three fields assigned above.
                _dbContext.Users.Update(_existUser);
                await _dbContext.SaveChangesAsync(CToken);
            });

            _logger.LogInformation("Imported user \"{userName}\" updated. {logInfo}.",
                _importUser.Name, _logInfo);

            return await base.DoImportEvvivioUserAsync();
        }
        catch (Exception e)
        {
            _logger.LogError("Error when trying to update the user \"{userName}\". {logInfo}.\nErrors: {errors}.",
                _importUser.Name, _logInfo, e.Message);
            return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportEvvivioUser, e.Message);
        }
    }
        
    public override async Task<ResultImportUserStrategy> DoImportGroupsUserAsync()
    {
        var allGroupsResult = await _userGroupService.GetAllUserGroupsAsync(CToken);
        // An Aborted status throws only when the token is actually cancelled. Otherwise execution
        // continues, and any status other than Success skips the group update entirely while the
        // step still reports success.
        if (allGroupsResult.Status == StatusOperation.Aborted)
        {
            CToken.ThrowIfCancellationRequested();
        }

        if (allGroupsResult.Status == StatusOperation.Success)
        {
            var currentUserGroupsIds = await _userGroupRelationshipsService.GetUserGroupsIdsAsync(_existUser.Id);
            // Groups the user already has that carry no Active Directory Sid count as local and
            // are kept. This query is lazy and runs at the Union below.
            var localExistGroupsIds = allGroupsResult.Result
                .Where(g => currentUserGroupsIds.Contains(g.Id) && string.IsNullOrEmpty(g.ActiveDirectorySid))
                .Select(g => g.Id);
            var adUserGroupsIds = Enumerable.Empty<int>();

            // With no imported groups, adUserGroupsIds stays empty and only the local groups go
            // forward.
            if (_importUser.Groups.Any())
            {
                var groupsBySidNamesResult =
                    await _userGroupService.GetUserGroupsBySidNamesAsync(_importUser.Groups, CToken);
                if (groupsBySidNamesResult.Status == StatusOperation.Aborted)
                {
                    CToken.ThrowIfCancellationRequested();
                }

                switch (groupsBySidNamesResult.Status)
                {
                    case StatusOperation.Success:
                        adUserGroupsIds = groupsBySidNamesResult.Result.Select(g => g.Id);
                        _logger.LogInformation("Found AD groups for user \"{userName}\". {logInfo}.\nGroups: {groups}.",
                            _importUser.Name, _logInfo, string.Join(',', groupsBySidNamesResult.Result.Select(g => g.Name)));
                        break;
                    // NotFound is not treated as a failure: no AD groups are added and the local
                    // groups still go forward.
                    case StatusOperation.NotFound:
                        _logger.LogWarning("No AD groups found in the system for the user \"{userName}\". {logInfo}.\nRequested groups: {groups}.",
                            _importUser.Name, _logInfo, string.Join(',', _importUser.Groups));
                        break;
                    default:
                        _logger.LogError("Error when trying to get AD groups for user \"{userName}\". {logInfo}.\nGroups: {groups}.\nError: {error}",
                            _importUser.Name, _logInfo, string.Join(',', _importUser.Groups), 
                            groupsBySidNamesResult.Exception?.Message);
                        return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportGroupUser, 
                            $"Ошибка при получении групп из системы: {groupsBySidNamesResult.Exception?.Message}");
                }
            }

            // Union drops duplicates. For example, local groups {1, 4} and AD groups {4, 7} give
            // {1, 4, 7}. An AD-linked group the user had before, but that is absent from the
            // import, is not in the set.
            var resultUserGroupIds = localExistGroupsIds.Union(adUserGroupsIds).ToArray();

            // The whole id set is passed in one call together with the user id, rather than group
            // by group.
            var resultUserGroupProcess =
                await _userGroupRelationshipsService.AddOrUpdateGroupToUserAsync(_existUser.Id, resultUserGroupIds, CToken);
                
            if (resultUserGroupProcess.Status != StatusOperation.Success)
            {
                _logger.LogError("Error when trying to update a connection for groups and a user \"{userName}\". {logInfo}.\nError: {error}.",
                    _importUser.Name, _logInfo, resultUserGroupProcess.Exception!.Message);

                return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportGroupUser, 
                    resultUserGroupProcess.Exception.Message);
            }

            // Group names are gathered only when Information logging is enabled, because this
            // filters all groups a second time.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                var groupsNames = allGroupsResult.Result.Where(g => resultUserGroupIds.Contains(g.Id)).Select(g => g.Name).ToList();
                _logger.LogInformation("A reference has been updated between the groups and the user \"{userName}\". {logInfo}.\nReferenced groups: {groups}.",
                    _importUser.Name, _logInfo, string.Join(',', groupsNames.Distinct().ToList()));
            }
        }

        return await base.DoImportGroupsUserAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportExternalHierarchyAsync()
    {
        // An empty or missing hierarchy skips the helper, so the existing hierarchy claim is not
        // touched.
        if (!string.IsNullOrEmpty(_importUser.GroupHierarchy))
        {
            var claimHelper = new UserClaimsHelper(_userManager, _existUser);
            await claimHelper.UpdateActiveDirectoryGroupHierarchyClaim(_importUser.GroupHierarchy);
        }
        
        return await base.DoImportExternalHierarchyAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportExternalNameAsync()
    {
        // Both claims are written without any empty check, unlike the hierarchy step.
        var claimHelper = new UserClaimsHelper(_userManager, _existUser);
        await claimHelper.UpdateActiveDirectoryDistinguishedNameClaim(_importUser.DistinguishedName);
        await claimHelper.UpdateActiveDirectorySAmAccountNameClaim(_importUser.SAmAccountName);
        
        return await base.DoImportExternalNameAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportUserPersonalDirectoryAsync()
    {
        // The returned value is not checked, so the step reports success once the call completes.
        await _directoriesService.CreatePersonalDirectoryAsync(_existUser, CToken);

        return await base.DoImportUserPersonalDirectoryAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportReferencesConnectorAsync()
    {
        // An existing reference makes the step succeed without writing anything, so repeating the
        // import is harmless here.
        if (await _userConnectorService.IsUserConnectorReferencesExistsAsync(_existUser.Id, _userConnectorId, CToken))
        {
            _logger.LogInformation("The connector reference has already exists to the user \"{userName}\". {logInfo}.",
                _importUser.Name, _logInfo);

            return await base.DoImportReferencesConnectorAsync();
        }

        var referenceConnectorResult = await _userConnectorService.AddUserConnectorReferenceByUserIdAsync(_existUser.Id,
            _userConnectorId, true, CToken);

        // Only two exception types are handled. An already-existing reference becomes a failure
        // result, and a missing connector is rethrown to the caller. Other exception types and
        // non-Exception statuses fall through to the success log and result.
        if (referenceConnectorResult.Status == StatusOperation.Exception)
        {
            switch (referenceConnectorResult.Exception)
            {
                case UserConnectorReferenceExistsException:
                    _logger.LogError("Error when referencing the connector of the user \"{userName}\". The user already has a reference. {logInfo}.",
                        _importUser.Name, _logInfo);
                    return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportReferencesConnector,
                        "The user already has a reference for the source present");

                case UserConnectorReferenceNotFoundConnectorException:
                    throw referenceConnectorResult.Exception;
            }
        }
            
        _logger.LogInformation("The connector is referenced to the user \"{userName}\". {logInfo}.",
            _importUser.Name, _logInfo);

        return await base.DoImportReferencesConnectorAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportActivateUserAsync()
    {
        // Nothing is written when the stored user is already active; the ids are compared
        // lowercased.
        if (await _dbContext.Users.AsNoTracking()
                .AnyAsync(x => x.Id.ToLower() == _existUser.Id.ToLower()
                               && !x.IsActive, CToken))
        {
            // The row is loaded again, this time with tracking, so that the change can be saved.
            var user = await _dbContext.Users.Where(x => x.Id.ToLower() == _existUser.Id.ToLower())
                .FirstOrDefaultAsync(CToken);

            // Copies the in-memory IsActive of _existUser onto the stored row. For example, a
            // stored false and an in-memory true reactivates the user, while false and false
            // leaves it inactive.
            user!.IsActive = _existUser.IsActive;
            _dbContext.Users.Update(user);
            await _dbContext.SaveChangesAsync(CToken);
        }
        
        return await base.DoImportActivateUserAsync();
    }

    public override IOperationResult<ZaldeTecUser> GetResult()
    {
        // This may be the instance reloaded by the retry in DoImportEvvivioUserAsync, not the one
        // passed to the constructor.
        return OperationResult.Success(_existUser);
    }
}
