/*
 * Imports one directory user who has no account yet by running a series of overridable steps, each
 * of which returns a ResultImportUserStrategy or defers to the base class's version of that step.
 * The constructor builds an inactive ZaldeTecUser from the ActiveDirectoryUserData, and the create
 * step persists it through UserManager. The group, login, claim, directory, connector and
 * activation steps all act on that same instance, so they rely on the create step having run
 * first. A failing step returns a result that carries its step and error text, which marks it
 * incomplete; it does not throw, except that the connector step rethrows a missing-connector
 * exception and exceptions from the services it calls are not caught here. The last step switches
 * the account to active, and GetResult hands back the user.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.Exceptions.UserConnector;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;

namespace ZaldeTec.Services.ImportLdapGroupAndUsers.Strategies;

/// <summary>
/// Стратегия создания пользователя
/// </summary>
public sealed class ImportNewUserStrategy : BaseImportUsersStrategy
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly IUserGroupService<UserGroupDto> _userGroupService;
    private readonly IUserConnectorService<LdapUserConnector> _userConnectorService;
    private readonly DirectoriesService _directoriesService;
    /// <summary>
    /// Directory record being imported; it supplies the name, email, SID, groups and claim values
    /// for every step.
    /// </summary>
    private readonly ActiveDirectoryUserData _importUser;
    /// <summary>
    /// Identifier of the connector that the user is linked to in the connector step.
    /// </summary>
    private readonly int _userConnectorId;
    private readonly IUserMediator _userMediator;
    private readonly IUserGroupRelationshipsService _userGroupRelationshipsService;
    /// <summary>
    /// Single user instance shared by all steps; its Id is only usable once the create step has
    /// stored it.
    /// </summary>
    private readonly ZaldeTecUser _newUser;
    private readonly ILogger<ImportLdapGroupAndUsersService> _logger;
    /// <summary>
    /// Context text appended to every log message this strategy writes.
    /// </summary>
    private readonly string _logInfo;

    public ImportNewUserStrategy(
        ZaldeTecDatabaseContext dbContext,
        UserManager<ZaldeTecUser> userManager,
        IUserGroupService<UserGroupDto> userGroupService, 
        IUserConnectorService<LdapUserConnector> userConnectorService,
        DirectoriesService directoriesService,
        ActiveDirectoryUserData importUser,
        int userConnectorId, 
        IUserMediator userMediator, 
        IUserGroupRelationshipsService userGroupRelationshipsService,
        ILogger<ImportLdapGroupAndUsersService> logger,
        string logInfo,
        CancellationToken cToken = default)
    {
        _db = dbContext;
        _userManager = userManager;
        _userGroupService = userGroupService;
        _userConnectorService = userConnectorService;
        _directoriesService = directoriesService;
        _importUser = importUser;
        _userConnectorId = userConnectorId;
        // Token kept on the base class and passed to every database and service call below.
        CToken = cToken;
        _userGroupRelationshipsService = userGroupRelationshipsService;
        _userMediator = userMediator;
        _userGroupRelationshipsService = userGroupRelationshipsService;

        // The user starts with IsActive false and is switched on only by the final activation
        // step.
        _newUser = new ZaldeTecUser
        {
            UserName = _importUser.Name,
            DisplayName = importUser.DisplayName,
            Email = _importUser.Email,
            DateCreated = DateTime.UtcNow,
            IsActive = false
        };

        _logger = logger;
        _logInfo = logInfo;
    }

    /// <summary>
    /// Создание пользователя
    /// </summary>
    public override async Task<ResultImportUserStrategy> DoImportEvvivioUserAsync()
    {
        // A null or empty email skips the uniqueness check, so such users are created without one.
        if (!string.IsNullOrEmpty(_importUser.Email))
        {
            var isEmailUsedByOtherUser = await _userManager.Users
                .AnyAsync(a => a.NormalizedEmail.ToLower() == _importUser.Email.ToLower(), CToken);

            if (isEmailUsedByOtherUser)
            {
                _logger.LogError(
                    "Error when creating user \"{userName}\". Other user with email \"{email}\" already exists. {logInfo}.",
                    _importUser.Name, _importUser.Email, _logInfo);
                // The string-only constructor marks the result incomplete, with the message as the
                // error.
                return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportEvvivioUser,
                    $"Пользователь с email {_importUser.Email} уже существует");
            }
        }

        // No password is given, so the account can sign in only through the external login added
        // later.
        var createUserResult = await _userManager.CreateAsync(_newUser);

        if (!createUserResult.Succeeded)
        {
            _logger.LogError(
                "Error when trying to create the user \"{userName}\". {logInfo}.\n" +
                "Errors: {errors}.",
                _importUser.Name, _logInfo,
                string.Join(";\n", createUserResult.Errors.Select(s => s.Description)));

            // Identity error descriptions are joined with spaces for the result and with
            // semicolon-newlines for the log.
            return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportEvvivioUser,
                string.Join(" ", createUserResult.Errors.Select(s => s.Description)));
        }

        _logger.LogInformation("Imported user \"{userName}\" created. {logInfo}.", _importUser.Name, _logInfo);

        return await base.DoImportEvvivioUserAsync();
    }

    /// <summary>
    /// Добавление группы к пользователю
    /// </summary>
    public override async Task<ResultImportUserStrategy> DoImportGroupsUserAsync()
    {
        // A user with no groups skips lookup and linking and goes straight to the base step.
        if (_importUser.Groups == null || !_importUser.Groups.Any())
        {
            return await base.DoImportGroupsUserAsync();
        }

        // Directory group names are resolved to existing user groups by their SID names.
        var  userGroupsOperations = await _userGroupService.GetUserGroupsBySidNamesAsync(_importUser.Groups, CToken);

        if (userGroupsOperations.Status == StatusOperation.Success)
        {
            // Only the ids of the resolved groups are linked to the new user.
            var userGroupIds = userGroupsOperations.Result.Select(x => x.Id).ToArray();

            var addOrUpdateGroupToUser = await _userGroupRelationshipsService
                .AddOrUpdateGroupToUserAsync(_newUser.Id, userGroupIds, CToken);

            if (addOrUpdateGroupToUser.Status != StatusOperation.Success)
            {
                _logger.LogError(
                    "Error when trying to create a connection for groups and a user \"{userName}\". {logInfo}.\n" +
                    "Error: {error}.",
                    _importUser.Name,
                    _logInfo,
                    addOrUpdateGroupToUser.Exception.Message);

                return ProcessNotSuccessOperation(addOrUpdateGroupToUser, ImportUserOperationEnum.DoImportGroupUser);
            }

            // The guard avoids building the joined and de-duplicated group-name list when
            // information logging is off.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "A reference has been created between the groups and the user \"{userName}\". {logInfo}.\n" +
                    "Referenced groups: {groups}.",
                    _importUser.Name, _logInfo, string.Join(',', userGroupsOperations.Result.Select(x => x.Name).Distinct().ToList()));
            }
        }
        else
        {
           // Any non-success lookup status ends the step as incomplete, and the error lists every
           // directory group name of the user.
           _logger.LogError(
                "No groups found in the system for the user \"{userName}\". {logInfo}.\n" +
                "Groups: {groups}.",
                _importUser.Name, _logInfo, string.Join(',', _importUser.Groups));

            return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportGroupUser,
                $@"Не найдены группы в системе: {string.Join(',', _importUser.Groups)}");
        }
        
        return await base.DoImportGroupsUserAsync();
    }

    /// <summary>
    /// Добавление логина Ldap в системе
    /// </summary>
    public override async Task<ResultImportUserStrategy> DoImportLoginAsync()
    {
        // Links the directory SID as the provider key under the "Active Directory" provider, with
        // the account name as its display name.
        var loginUserResult =
            await _userManager.AddLoginAsync(
                _newUser,
                new UserLoginInfo("Active Directory", _importUser.Sid, _importUser.Name));

        if (!loginUserResult.Succeeded)
        {
            _logger.LogError(
                "Error when trying to save the user \"{userName}\" login info. {logInfo}.\n" +
                "Errors: {errors}.",
                _importUser.Name, _logInfo,
                string.Join(";\n", loginUserResult.Errors.Select(s => s.Description)));

            return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportLogin,
                string.Join(" ", loginUserResult.Errors.Select(s => s.Description)));
        }

        _logger.LogInformation(
            "Login info for user \"{userName}\" saved. Sid: \"{sid}\". {logInfo}.",
            _importUser.Name, _importUser.Sid, _logInfo);

        return await base.DoImportLoginAsync();
    }

    /// <summary>
    /// Добавление специальной аутентификационной claims
    /// </summary>
    public override async Task<ResultImportUserStrategy> DoImportAuthClaimAsync()
    {
        // The helper wraps the user manager and this user, so each claim it adds goes onto the new
        // account.
        var claimsHelper = new UserClaimsHelper(_userManager, _newUser);

        // Adds the directory authentication claim with the value true.
        var addAdActiveDirectoryAuthClaimResult = await claimsHelper.AddActiveDirectoryAuthClaim(true);

        if (!addAdActiveDirectoryAuthClaimResult.Succeeded)
        {
            return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportAuthClaim,
                string.Join(" ", addAdActiveDirectoryAuthClaimResult.Errors.Select(s => s.Description)));
        }

        return await base.DoImportAuthClaimAsync();
    }

    /// <summary>
    /// Добавление внешней иерархии пользователя
    /// </summary>
    public override async Task<ResultImportUserStrategy> DoImportExternalHierarchyAsync()
    {
        var claimsHelper = new UserClaimsHelper(_userManager, _newUser);

        // No hierarchy string means no hierarchy claim; the step simply defers to the base.
        if (String.IsNullOrEmpty(_importUser.GroupHierarchy))
        {
            return await base.DoImportExternalHierarchyAsync();
        }

        var addExternalHierarchyResult =
            await claimsHelper.AddActiveDirectoryGroupHierarchyClaim(_importUser.GroupHierarchy);

        if (!addExternalHierarchyResult.Succeeded)
        {
            return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportExternalHierarchy,
                string.Join(" ", addExternalHierarchyResult.Errors.Select(s => s.Description)));
        }

        return await base.DoImportExternalHierarchyAsync();
    }

    /// <summary>
    /// Добавление внешних названий пользователя
    /// </summary>
    public override async Task<ResultImportUserStrategy> DoImportExternalNameAsync()
    {
        var claimsHelper = new UserClaimsHelper(_userManager, _newUser);

        // Both claims are attempted even if the first fails, so the result can report errors from
        // both.
        var addAdDistinguishedNameClaimResult =
            await claimsHelper.AddActiveDirectoryDistinguishedNameClaim(_importUser.DistinguishedName);
        var addAdSAmAccountNameClaimResult =
            await claimsHelper.AddActiveDirectorySAmAccountNameClaim(_importUser.SAmAccountName);

        if (addAdDistinguishedNameClaimResult.Succeeded && addAdSAmAccountNameClaimResult.Succeeded) 
            return await base.DoImportExternalNameAsync();

        // Descriptions from both results are flattened into one space-separated message; a result
        // that succeeded contributes its errors as well, if it has any.
        var allErrors = new[]
        {
            addAdDistinguishedNameClaimResult.Errors.Select(s => s.Description),
            addAdSAmAccountNameClaimResult.Errors.Select(s => s.Description)
        };

        return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportExternalName,
            string.Join(" ", allErrors.SelectMany(x => x)));
    }

    /// <summary>
    /// Создание личной директории для пользователя
    /// </summary>
    public override async Task<ResultImportUserStrategy> DoImportUserPersonalDirectoryAsync()
    {
        // The result is not inspected; only an exception from the directory service stops this
        // step.
        await _directoriesService.CreatePersonalDirectoryAsync(_newUser, CToken);
        return await base.DoImportUserPersonalDirectoryAsync();
    }

    /// <summary>
    /// Добавление сведений о коннестере пользователя
    /// </summary>
    public override async Task<ResultImportUserStrategy> DoImportReferencesConnectorAsync()
    {
        // An existing link is treated as success, which lets a repeated run pass this step.
        var isExistReferenceUserConnectorOperation =
            await _userConnectorService.IsUserConnectorReferencesExistsAsync(_newUser.Id, _userConnectorId, CToken);

        if (isExistReferenceUserConnectorOperation)
        {
            _logger.LogInformation(
                "The connector reference has already exists to the user \"{userName}\". {logInfo}.",
                _importUser.Name, _logInfo);

            return await base.DoImportReferencesConnectorAsync();
        }

        // afterSaveChanges is true, so the new link is persisted by this call.
        var operationResult =
            await _userConnectorService.AddUserConnectorReferenceByUserIdAsync(_newUser.Id, _userConnectorId,
                afterSaveChanges: true, CToken);

        // Only these two exception types are handled here; any other outcome continues to the log
        // below and the base step.
        if (operationResult.Status == StatusOperation.Exception)
        {
            if (operationResult.Exception is UserConnectorReferenceExistsException)
            {
                _logger.LogError(
                    "Error when referencing the connector of the user \"{userName}\". The user already has a reference. {logInfo}.",
                    _importUser.Name, _logInfo);

                return new ResultImportUserStrategy(ImportUserOperationEnum.DoImportReferencesConnector,
                    "The user already has a reference for the source present");
            }

            // A missing connector is rethrown rather than reported as a step error.
            if (operationResult.Exception is UserConnectorReferenceNotFoundConnectorException)
                throw operationResult.Exception;
        }

        _logger.LogInformation(
            "The connector is referenced to the user \"{userName}\". {logInfo}.",
            _importUser.Name, _logInfo);

        return await base.DoImportReferencesConnectorAsync();
    }
    
    /// <summary>
    /// Активация пользователя
    /// </summary>
    public override async Task<ResultImportUserStrategy> DoImportActivateUserAsync()
    {
        // The no-tracking query only checks that the user exists and is still inactive; the ids
        // are compared case-insensitively.
        var isUserHaveInactive = await _db.Users
            .AsNoTracking()
            .AnyAsync(x => x.Id.ToLower() == _newUser.Id.ToLower() && !x.IsActive, CToken);

        if (isUserHaveInactive)
        {
            // The user is loaded again with tracking so that the change to IsActive can be saved.
            var getInactiveUser = await _db.Users
                .Where(x => x.Id.ToLower() == _newUser.Id.ToLower())
                .FirstOrDefaultAsync(CToken);

            getInactiveUser.IsActive = true;

            _db.Users.Update(getInactiveUser);
            await _db.SaveChangesAsync(CToken);
        }

        return await base.DoImportActivateUserAsync();
    }
    
    /// <summary>
    /// Returns the in-memory user wrapped in a success result, whichever steps have run.
    /// </summary>
    public override IOperationResult<ZaldeTecUser> GetResult()
    {
        return OperationResult.Success(_newUser);
    }    
}
