/*
 * Deletes a batch of users with the data that belongs to them, and hands bulk changes to group
 * membership and the active flag to the group relationship service. BulkDeleteUsersAsync rejects
 * any batch that contains the user named "admin". Otherwise it opens one transaction scope and
 * runs set-based deletes on user-owned tables. It blocks licenses and closes open activation
 * history, and ClearAllUsersFilterValuesAsync strips the ids from stored filter lists. Tracked
 * edits are then saved, group links removed, the mediator notified and each user deleted through
 * UserManager with an audit record. Any exception is logged and returned as an error result, and
 * the scope is completed only when no step throws.
 */
using ZaldeTec.Database.Models.Enums;
using System.Linq.Expressions;
using System.Transactions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Admin;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Models.Reports.Mail;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

/// <summary>
/// Keeps no state beyond the injected services. All queries go through the one injected context, so
/// tracked edits and direct deletes share its connection within the transaction scope.
/// </summary>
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

    public BulkUserOperationsService(ZaldeTecDatabaseContext dbContext, IUsersService usersService,
        IAuditService auditService, IStringLocalizer<SharedResource> localizer, IUserMediator userMediator,
        ILogger<BulkUserOperationsService> logger, UserManager<ZaldeTecUser> userManager,
        IUserGroupRelationshipsService userGroupService)
    {
        _dbContext = dbContext;
        _usersService = usersService;
        _auditService = auditService;
        _localizer = localizer;
        _userMediator = userMediator;
        _logger = logger;
        _userManager = userManager;
        _userGroupService = userGroupService;
    }

    public async Task<IOperationResult> BulkDeleteUsersAsync(string[] userIds,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var users = await _usersService.GetUsersByIdsAsync(userIds, cancellationToken);
            // The check uses UserName, so one admin in the batch rejects the whole batch before
            // any data changes. Later deletes filter on the raw userIds, so ids with no matching
            // user still lose their rows.
            if (users.Any(u => u.UserName == "admin"))
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    LoggableActions.SecurityLoggableAction.ResourceChanged,
                    ImportanceLevel.Information,
                    "User",
                    "admin",
                    result: "Failed",
                    message: "Can't delete default admin");
                return OperationResult.AccessDenied(_localizer["DeletingAdminUserIsProhibited"].ToString());
            }
            
            // Required joins an ambient transaction if one exists or starts a new one. Async flow
            // is enabled so the scope follows the method across its awaits instead of staying
            // bound to the starting thread.
            using var scope = new TransactionScope(
                TransactionScopeOption.Required,
                new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TransactionManager.MaximumTimeout
                },
                TransactionScopeAsyncFlowOption.Enabled);

            // Raises the command timeout to 180 seconds while this disposable is in scope, which
            // lasts until the method returns.
            using var timeoutContext = _dbContext.GetCommandTimeoutContext(commandTimeoutInSeconds: 180);

            // ExecuteDeleteAsync runs straight in the database without loading entities. These
            // deletes take effect at once and are not part of the later SaveChangesAsync.
            await _dbContext.Directories
                .Where(d => d.DirectoryType == DirectoryType.User
                            && userIds.Contains(d.OwnerId))
                .ExecuteDeleteAsync(cancellationToken);

            await _dbContext.UserConnectorReferences
                .Where(x => userIds.Contains(x.UserId))
                .ExecuteDeleteAsync(cancellationToken);

            // Only private dashboards are deleted; public dashboards owned by these users stay.
            await _dbContext.Dashboards
                .Where(db => userIds.Contains(db.OwnerId)
                             && !db.IsPublic)
                .ExecuteDeleteAsync(cancellationToken);

            await _dbContext.PixUserTokens
                .Where(x => userIds.Contains(x.UserId))
                .ExecuteDeleteAsync(cancellationToken);

            await _dbContext.UserKerberosTickets
                .Where(x => userIds.Contains(x.UserId))
                .ExecuteDeleteAsync(cancellationToken);

            // Only a query definition here. It is reused to block licenses, as a subquery for
            // history records, and finally for the delete. Both uses must run before the delete,
            // or they would match nothing.
            var userLicenseReferences = _dbContext.UserLicenseReferences
                .Include(ulr => ulr.UserLicense)
                .Where(x => userIds.Contains(x.UserId));

            // Loads and tracks each referenced license and sets BlockedUntil to one day from now.
            // The change is written by SaveChangesAsync below, not here.
            await userLicenseReferences
                .Select(s => s.UserLicense)
                .ForEachAsync(userLicense => { userLicense.BlockedUntil = DateTime.UtcNow.AddDays(1); },
                    cancellationToken);

            // Closes only open records (EndDate null) that belong to these users and to a license
            // they still reference. The edit is tracked and saved later.
            await _dbContext.UserLicenseActivationHistoryRecords
                .Where(w => w.EndDate == null
                            && userIds.Contains(w.UserId)
                            && userLicenseReferences.Select(s => s.UserLicenseId).Contains(w.UserLicenseId))
                .ForEachAsync(record => record.EndDate = DateTime.UtcNow, cancellationToken);

            // Removes the references now. The pending tracked edits target license and history
            // rows, not these references, so they are unaffected.
            await userLicenseReferences.ExecuteDeleteAsync(cancellationToken);

            await _dbContext.AppliedUserFilters
                .Where(x => userIds.Contains(x.UserId))
                .ExecuteDeleteAsync(cancellationToken);

            await ClearAllUsersFilterValuesAsync(userIds, cancellationToken);
            
            // Persists the license blocks, history end dates and filter edits made above in one
            // save.
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _userGroupService.BulkDeleteGroupsForUsersAsync(userIds, cancellationToken);

            await _userMediator.Notify(users, ChangeType.Deleted, cancellationToken);
            
            // Users are deleted one at a time, each followed by its own audit record with the
            // user's name and id.
            foreach (var user in users)
            {
                await _userManager.DeleteAsync(user);
                
                await _auditService.AddSecurityAuditRecordAsync(
                    LoggableActions.SecurityLoggableAction.ResourceChanged,
                    ImportanceLevel.Information,
                    "User",
                    user.UserName,
                    user.Id,
                    result: "Success",
                    message: "User was deleted");
            }

            // If this is not reached, disposing the scope rolls back all work enlisted in the
            // transaction, including the direct deletes above.
            scope.Complete();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.ToString());
            // Failures come back as an error result rather than an exception, so callers must
            // inspect the result.
            return OperationResult.Error(ex);
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Removes the given ids from the Values list of every filter in five tables but does not save,
    /// so the caller's SaveChangesAsync persists the result. Only custom user-type security rules
    /// are filtered; the other four tables load in full. Example: with userIds ["u7"], a filter
    /// holding ["u1","u7"] becomes ["u1"]. UpdateRange marks every loaded entity as modified, even
    /// unchanged ones, so all of them are written on save.
    /// </summary>
    private async Task ClearAllUsersFilterValuesAsync(string[] userIds,
        CancellationToken cancellationToken = default)
    {
        var securityRules = await _dbContext.SecurityRules
            .Where(x => x.SecurityRuleType == SecurityRuleType.Custom
                        && x.ResourceType == ResourceType.User)
            .ToListAsync(cancellationToken);

        foreach (var securityRule in securityRules)
        {
            foreach (var sr in securityRule.ResourceFilter)
            {
                sr.Values.RemoveAll(v => userIds.Contains(v));
            }
        }

        _dbContext.SecurityRules.UpdateRange(securityRules);


        var restrictions = await _dbContext.Restrictions.ToListAsync(cancellationToken);

        foreach (var restriction in restrictions)
        {
            foreach (var filter in restriction.UserFilter)
            {
                filter.Values.RemoveAll(v => userIds.Contains(v));
            }
        }

        _dbContext.Restrictions.UpdateRange(restrictions);


        var adminSecurityRules = await _dbContext.AdminSecurityRules.ToListAsync(cancellationToken);

        foreach (var adminSecurityRule in adminSecurityRules)
        {
            foreach (var usf in adminSecurityRule.UserFilter)
            {
                usf.Values.RemoveAll(v => userIds.Contains(v));
            }
        }

        _dbContext.AdminSecurityRules.UpdateRange(adminSecurityRules);


        var licenseRules = await _dbContext.LicenseRules
            .ToListAsync(cancellationToken);

        foreach (var licenseRule in licenseRules)
        {
            foreach (var userFilter in licenseRule.UserFilter)
            {
                userFilter.Values.RemoveAll(v => userIds.Contains(v));
            }
        }

        _dbContext.LicenseRules.UpdateRange(licenseRules);


        var emailReports = await _dbContext.EmailReports.ToListAsync(cancellationToken);

        foreach (var emailReport in emailReports)
        {
            foreach (var userFilter in emailReport.UserFilter)
            {
                userFilter.Values.RemoveAll(v => userIds.Contains(v));
            }
        }

        _dbContext.EmailReports.UpdateRange(emailReports);
    }

    /// <summary>
    /// Passes straight through with no admin check and no transaction scope of its own.
    /// </summary>
    public Task<IOperationResult> BulkUpdateUsersAsync(string[] userIds, int[] groupsIds, bool isActive, CancellationToken cancellationToken = default)
        => _userGroupService.BulkChangeUsersGroupsAndInactiveFieldAsync(userIds, groupsIds, isActive, cancellationToken);
}
