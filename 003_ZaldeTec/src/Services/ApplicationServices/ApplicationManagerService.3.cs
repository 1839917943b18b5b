/*
 * Handles three application operations: moving applications between directories, approving a
 * duplication request, and checking whether a duplicate may reuse the source's data sets. Each
 * method checks access before acting, and a refusal is returned as an operation result rather than
 * thrown. Move requires Update access on the Applications admin page, then hands the work to the
 * application service. Duplicate and CanMigrateToDataSetUsing write an audit record when the
 * application is missing, and send access refusals through CheckAccessForAuditService.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationManagerService
{
    public async Task<IOperationResult> MoveApplicationsByIdAsync(IEnumerable<Guid> applicationIds, int destDirectoryId)
    {
        var adminPageType = AdminPageType.Applications;
        var allowOperationType = AllowOperationType.Update;
        var currentUserId = await _usersService.GetCurrentUserIdAsync();

        // The check is per admin page and operation, so being signed in is not enough; a denial
        // returns before any database query.
        var hasPermission = await _adminAccessService.IsMethodAccessible(adminPageType, allowOperationType, currentUserId);
        if (!hasPermission) return OperationResult.AccessDenied();

        var query = _db.Applications.AsNoTracking().Include(a => a.Directory);
        // Filters on ExternalId, which the callers pass in, but selects the internal Id so the
        // error message lists database keys.
        var personalDirectoryAppIds = await query.Where(a => applicationIds.Contains(a.ExternalId) && a.Directory.DirectoryType == DirectoryType.Personal).Select(y => y.Id).ToArrayAsync();
        // Finding even one app in a personal directory rejects the whole batch, so no application
        // is moved.
        if (personalDirectoryAppIds.Length > 0)
        {
            return OperationResult.AccessDenied(new ArgumentException($"Nobody can force move personal directory apps. This apps are located in personal directories: {String.Join(", ", personalDirectoryAppIds)}", nameof(applicationIds)));
        }

        // The single destination is wrapped in a list, and the move is made without overriding
        // existing applications or publishing.
        return await _applicationService.MoveApplicationsAsync(currentUserId, applicationIds.ToList(), new List<int> { destDirectoryId }, overrideApplication: false, needPublish: false);
    }

    public async Task<IOperationResult<Application>> DuplicateApplicationAsync(DuplicatingApplicationViewModel model, bool isAdmin, string userId, CancellationToken cToken = default)
    {
        var id = model.Id;
        var sourceApplicationResult = await _applicationService.GetApplicationByIdAsync(id, cToken);
        var sourceApplication = sourceApplicationResult.Result;
        if (sourceApplication is null)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Duplicate, "application", null, id, "Failed", "Application is not found");
            return OperationResult.NotFound<Application>();
        }

        // Admins skip the per-resource Duplicate check; every other user needs it on the source
        // application.
        if (!isAdmin)
        {
            var accessResult = await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(AllowOperationType.Duplicate, sourceApplication, cToken);
            if (!accessResult)
                return await CheckAccessForAuditService(LoggableAction.Duplicate, "application", sourceApplication);
        }
        // Returns the loaded source application; no copy is made in this method.
        return OperationResult.Success(sourceApplication);
    }

    public async Task<IOperationResult> CanMigrateToDataSetUsing(DuplicatingApplicationViewModel model, Application sourceApplication, CancellationToken cToken = default)
    {
        // Loads the application again through the repository by model.Id; the sourceApplication
        // argument is used only in the restriction audit.
        var application = await _appRepo.GetAppOrDefaultAsync(model.Id, cToken);

        if (application is null)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Duplicate, "application", null, model.Id, "Failed", "Application is not found");
            return OperationResult.NotFound<Application>();
        }


        var userId = model.UserId;
        var dataSets = await _dataSetsService.GetDataSetsByApplicationAsync(application.Id);
        // Every data set is checked: EtlTableType of this code line has no tombstone type (its values 0-3 match
        // ExternalEtlTableType; a sub-datasets root is a real data set with its data source).
        var dataSetsToCheck = dataSets.ToList();
        var hasAccessToAll = await _accessCheckerFacade.WithUser(userId).CheckAllAccessResourcesAsync<DataSet, int>(dataSetsToCheck, AllowOperationType.Read, cToken);
        // The && short-circuits, so the Duplicate check runs only when Read access to every data
        // set has already passed.
        var hasEditAccessActionType =
            hasAccessToAll
            && await _accessCheckerFacade.WithUser(userId).CheckAllAccessResourcesAsync<DataSet, int>(dataSetsToCheck, AllowOperationType.Duplicate, cToken);
        if (!hasEditAccessActionType)
            return await CheckAccessForAuditService(LoggableAction.Duplicate, "dataSet", dataSetsToCheck);
        // Distinct drops repeated sources, so a source shared by several data sets is checked
        // once.
        var dataSources = dataSetsToCheck.Select(s => s.DataSource).Distinct().ToArray();
        var hasAccessToDataSource = await _accessCheckerFacade.WithUser(userId).CheckAllAccessResourcesAsync<DataSource, int>(dataSources, AllowOperationType.Read, cToken);
        if (!hasAccessToDataSource)
            return await CheckAccessForAuditService(LoggableAction.Duplicate, "dataSource", dataSources);

        var restrictions = await _restrictionsService.GetAllEnabledRestrictionByAppIdAndUserIdAsync(application.Id, userId, cToken: cToken);
        // Any enabled restriction for this user on the application blocks the migration, whatever
        // its kind.
        if (restrictions.Any())
            return await CheckAccessForAuditService(LoggableAction.Duplicate, "application", sourceApplication);

        return OperationResult.Success();
    }
}
