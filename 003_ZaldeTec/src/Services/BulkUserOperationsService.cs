/*
 * Removes a batch of users and the data tied to them, and hands bulk group and activity changes to
 * the group relationships service. Deletion first checks that every requested id exists and that
 * no user is named "admin". It then works inside one ambient transaction: it deletes or closes
 * dependent rows, strips the ids from filter lists, saves tracked changes, removes group links,
 * notifies the user mediator and deletes and audits each account. The context's change tracker is
 * shared state, since the private filter helper only marks entities and the caller saves them.
 * Sessions are cleared only after the transaction completes.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.Licenses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Interfaces;
using System.Transactions;

namespace ZaldeTec.Services;

public sealed class BulkUserOperationsService
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IUsersService _usersService;
    private readonly IAuditService _auditService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IUserMediator _userMediator;
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly IUserGroupRelationshipsService _userGroupService;
    private readonly ILogger<BulkUserOperationsService> _logger;
    private readonly IUserSessionManager _userSessionManager;

    public BulkUserOperationsService(
        ZaldeTecDatabaseContext dbContext,
        IUsersService usersService,
        IAuditService auditService,
        IStringLocalizer<SharedResource> localizer,
        IUserMediator userMediator, 
        ILogger<BulkUserOperationsService> logger,
        UserManager<ZaldeTecUser> userManager,
        IUserGroupRelationshipsService userGroupService,
        IUserSessionManager userSessionManager)
    {
        _dbContext = dbContext;
        _usersService = usersService;
        _auditService = auditService;
        _localizer = localizer;
        _userMediator = userMediator;
        _logger = logger;
        _userManager = userManager;
        _userGroupService = userGroupService;
        _userSessionManager = userSessionManager;
    }

    /// <summary>
    /// Deletes users by ids
    /// </summary>
    /// <param name="userIds">Users ids</param>
    /// <param name="cancellationToken"></param>
    /// <returns>Result of the operation</returns>
    public async Task<IOperationResult> BulkDeleteUsersAsync(string[] userIds, CancellationToken cancellationToken = default)
    {
        var usersToDelete = await _usersService.GetUsersByIdsAsync(userIds, cancellationToken);
        
        var notFoundUsersIds = new List<string>();
        // Ids are matched ignoring case. For userIds ["a","B"] and found ids ["a","b"], nothing is
        // missing. If only "a" is found, the result lists "B" and the method returns before any
        // change.
        notFoundUsersIds.AddRange(userIds.Except(usersToDelete.Select(u => u.Id),
            StringComparer.OrdinalIgnoreCase));

        if (notFoundUsersIds.Any())
        {
            return OperationResult.NotFound($"{_localizer["UsersIsNotFound"]}: {string.Join(", ", notFoundUsersIds)}");
        }

        // One such user in the batch rejects the whole request and writes a failed audit record,
        // so no other user in it is deleted either.
        if (usersToDelete.Any(u => u.UserName == "admin"))
        {
            await _auditService.AddSecurityAuditRecordAsync(
                SecurityLoggableAction.UserDeleted,
                ImportanceLevel.Info, 
                "User", 
                "admin",
                null,
                null,
                "Failed",
                "Can't delete default admin");
            return OperationResult.AccessDenied<string>(_localizer["DeletingAdminUserIsProhibited"].ToString());
        }
        
        try
        {
            // AsyncFlowOption.Enabled lets the ambient transaction follow the awaits below. If any
            // step throws, the scope is disposed without Complete and the work enlisted in it is
            // rolled back.
            using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            using var timeoutContext = _dbContext.GetCommandTimeoutContext(180);
            // ExecuteDeleteAsync runs straight against the database and bypasses the change
            // tracker, unlike the property edits further down, which wait for SaveChangesAsync.
            await _dbContext.Directories.Where(d =>
                d.DirectoryType == DirectoryType.Personal && userIds.Contains(d.OwnerId)).ExecuteDeleteAsync(cancellationToken);

            await _dbContext.UserConnectorReferences
                .Where(x => userIds.Contains(x.UserId)).ExecuteDeleteAsync(cancellationToken);

            // Only non-public dashboards are deleted; public ones owned by these users stay.
            await _dbContext.Dashboards
                .Where(db => userIds.Contains(db.OwnerId) && db.IsPublic == false).ExecuteDeleteAsync(cancellationToken);

            await _dbContext.EvvivioUserTokens.Where(x => userIds.Contains(x.UserId)).ExecuteDeleteAsync(cancellationToken);

            // This is a query, not a list, so each use below re-runs it against the database and
            // the order of those uses matters.
            var userLicenseReferences = _dbContext.UserLicenseReferences.Where(x => userIds.Contains(x.UserId));

            // Loads each referenced license into the tracker and sets BlockedUntil one day after
            // the current UTC time. The change is written at SaveChangesAsync.
            await userLicenseReferences.Select(s => s.UserLicense).ForEachAsync(
                userLicense => { userLicense.BlockedUntil = DateTime.UtcNow.AddDays(1); }, cancellationToken);

            // Closes only open activation records (EndDate null) of these users on licenses they
            // reference. This must run before the references are deleted, because afterwards the
            // subquery would match nothing.
            await _dbContext.UserLicenseActivationHistoryRecords.Where(w => w.EndDate == null
                                                                            && userIds.Contains(w.UserId)
                                                                            && userLicenseReferences.Select(s => s.UserLicenseId)
                                                                                .Contains(w.UserLicenseId)).ForEachAsync(
                                                                                    record => { record.EndDate = DateTime.UtcNow; }, cancellationToken);
            await userLicenseReferences.ExecuteDeleteAsync(cancellationToken);

            await _dbContext.AppliedUserFilters.Where(x => userIds.Contains(x.UserId)).ExecuteDeleteAsync(cancellationToken);

            // The helper's edits are only tracked; the next SaveChangesAsync writes them together
            // with the license and activation changes.
            await ClearAllUsersFilterValuesAsync(userIds, cancellationToken);
            await _dbContext.SaveChangesAsync(cancellationToken);
            
            await _userGroupService.BulkDeleteGroupsForUsersAsync(userIds, cancellationToken);
            
            await _userMediator.Notify(usersToDelete, ChangeType.Deleted, cancellationToken);

            foreach (var user in usersToDelete)
            {
                await _userManager.DeleteAsync(user);
                // Each deletion is followed by a success audit record carrying the user's name and
                // id.
                await _auditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.UserDeleted,
                    ImportanceLevel.Info, 
                    "User", 
                    user.UserName,
                    user.Id,
                    null,
                    "Success",
                    "User was deleted");
            }

            scope.Complete();
        }
        catch (Exception ex)
        {
            // Disposal has already rolled the transaction back. The exception is logged and
            // returned as an error result, and sessions are left untouched.
            _logger.LogError(ex.ToString());
            return OperationResult.Error(ex);
        }

        // Runs after the scope has ended, so session clearing is outside the transaction and
        // happens only on success.
        foreach (var user in usersToDelete)
        {
            await _userSessionManager.ClearSessionAsync(user.Id, cancellationToken);
        }
        
        return OperationResult.Success();
    }

    /// <summary>
    /// Loads the entities that hold user filter lists, removes the deleted ids from those lists in
    /// memory and marks the entities modified without saving them.
    /// </summary>
    private async Task ClearAllUsersFilterValuesAsync(string[] userIds, CancellationToken cancellationToken = default)
    {
        // Only custom rules whose resource type is User are loaded; the other sets below are
        // loaded whole.
        var securityRules = await _dbContext.SecurityRules
            .Where(x => x.SecurityRuleType == SecurityRuleType.Custom
                        && x.ResourceType
                        == ResourceType
                            .User)
            .ToListAsync(cancellationToken);

        foreach (var securityRule in securityRules)
        {
            foreach (var securityRuleResourceFilter in securityRule.ResourceFilter)
            {
                // A value is removed when it equals one of the ids exactly, so ids ["u1"] turn
                // ["u1","u2"] into ["u2"]. Lists with no match are left as they are.
                securityRuleResourceFilter.Values.RemoveAll(v => userIds.Contains(v));
            }
        }

        // UpdateRange marks every loaded rule as modified, including ones whose lists did not
        // change.
        _dbContext.SecurityRules.UpdateRange(securityRules);

        var restrictions = await _dbContext.Restrictions.ToListAsync(cancellationToken);
        foreach (var restriction in restrictions)
        {
            foreach (var securityFilter in restriction.UserFilter)
            {
                securityFilter.Values.RemoveAll(v => userIds.Contains(v));
            }
        }

        _dbContext.UpdateRange(restrictions);
        var adminSecurityRules = await _dbContext.AdminSecurityRules.ToListAsync(cancellationToken);
        foreach (var adminSecurityRule in adminSecurityRules)
        {
            foreach (var securityFilter in adminSecurityRule.UserFilter)
            {
                securityFilter.Values.RemoveAll(v => userIds.Contains(v));
            }
        }

        _dbContext.UpdateRange(adminSecurityRules);

        var licenseRules = await _dbContext.LicenseRules.ToListAsync(cancellationToken);

        foreach (var licenseRule in licenseRules)
        {
            foreach (var securityFilter in licenseRule.UserFilter)
            {
                securityFilter.Values.RemoveAll(v => userIds.Contains(v));
            }
        }

        _dbContext.UpdateRange(licenseRules);

        var emailReports = await _dbContext.EmailReports.ToListAsync(cancellationToken);

        foreach (var emailReport in emailReports)
        {
            foreach (var securityFilter in emailReport.UserFilter)
            {
                securityFilter.Values.RemoveAll(v => userIds.Contains(v));
            }
        }

        _dbContext.UpdateRange(emailReports);
    }

    /// <summary>
    /// Update users
    /// </summary>
    /// <param name="userIds">User's ids</param>
    /// <param name="groupsIds">Group's ids</param>
    /// <param name="isActive">Update Is Active flag</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task<IOperationResult> BulkUpdateUsersAsync(string[] userIds, int[] groupsIds, bool isActive,
                        CancellationToken cancellationToken = default)
        // The service's flag is "inactive" (the column's former meaning); the request carries "isActive".
        => _userGroupService.BulkChangeUsersGroupsAndInactiveFieldAsync(userIds, groupsIds, !isActive, cancellationToken);
}
