/*
 * Updates a stored dashboard. It checks the icon size, loads the stored dashboard and the target
 * application, checks edit rights, then maps the incoming entity onto the tracked record and saves
 * it. Each early exit writes a "Failed" audit record and returns a typed operation result; any
 * exception is logged and returned as an error result. Item changes go to the dashboard item
 * repository before SaveChanges. After a successful save, the dashboard's user filters, saved tabs
 * and autosaved data are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardService
{
    public async Task<IOperationResult<Dashboard>> UpdateAsync(int id, Dashboard entity, DashboardItemViewModelTyped[]? dashboardItems, bool hasAdminAccess, CancellationToken cToken)
    {
        using var updateScope = _traceLogger.DeriveTraceEventsLogScope("DashboardService.UpdateAsync");

        try
        {
            // The limit is 102400 bytes (100 × 1024), which matches the 100 passed to the
            // localized message. A null icon makes the comparison false, so a dashboard without an
            // icon passes.
            if (entity.Icon?.Length > 102400)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.UPDATE, "dashboard", entity.Name,
                    id, "Failed", "Icon file size exceeds error");
                return OperationResult.Error<Dashboard>(new Exception(_localizerShared["IconFileSizeExceedsError", 100].ToString()));
            }

            Dashboard? dashboardInDb;
            using (_traceLogger.DeriveTraceEventsLogScope("Load current dashboard state"))
                dashboardInDb = await _db.Dashboards
                    .Include(dashboard => dashboard.Application)
                    .ThenInclude(application => application.Directory)
                    .Include(dashboard => dashboard.Items)
                    .FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (dashboardInDb is null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.UPDATE, "dashboard", entity.Name,
                    id, "Failed", "Dashboard is not found");
                return OperationResult.NotFound<Dashboard>(new Exception(_localizerShared["DashboardIsNotFound"].ToString()), entity);
            }

            Application? application;
            using (_traceLogger.DeriveTraceEventsLogScope("Load target application"))
                application = await _db.Applications
                    .Include(a => a.Directory)
                    .Include(a => a.Dashboards)
                    .FirstOrDefaultAsync(a => a.Id == entity.ApplicationId, cToken);

            if (application is null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.UPDATE, "dashboard", entity.Name,
                    id, "Failed", "Application is not found");
                return OperationResult.NotFound<Dashboard>(new Exception(_localizerShared["ApplicationIsNotFound"].ToString()), entity);
            }

            bool hasAccess;
            using (_traceLogger.DeriveTraceEventsLogScope("Check dashboard update access"))
                hasAccess = hasAdminAccess || await _accessCheckerFacade.CheckAsync<Dashboard, int>(AllowOperationType.EDIT, dashboardInDb, cToken);

            if (!hasAccess)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.UPDATE, "dashboard", dashboardInDb.Name, dashboardInDb.Id,
                    "Failed", "AccessDenied");
                return OperationResult.AccessDenied<Dashboard>(new Exception(_localizerShared["AccessDenied"].ToString()), entity);
            }

            //  Keep stored flat graph configs
            if (entity.Application?.FlatGraphConfigs is not null)
            {
                // Flat graph configs are copied onto the stored application only when the caller
                // supplies them. Otherwise the stored configs stay as they are.
                dashboardInDb.Application.FlatGraphConfigs = entity.Application.FlatGraphConfigs;
            }
            
            // This is the union of incoming and stored item ids, with duplicates removed. For
            // example, incoming {1,2} and stored {2,3} give {1,2,3}, so explorations are cleared
            // for added, kept and removed items alike. It is null when dashboardItems is null.
            List<int>? allIds = dashboardItems?
                .Select(x=>x.Id)
                .Union(dashboardInDb.Items.Select(x=>x.Id)).ToList();

            using (_traceLogger.DeriveTraceEventsLogScope("Delete stale user explorations"))
                await _db.UserExplorations
                    .Where(x => allIds.Contains(x.DashboardItemId))
                    .ExecuteDeleteAsync(cToken);

            _mapper.Map(entity, dashboardInDb);
            RemoveJsItemsIfDisable(dashboardInDb);

            // The key is set again after mapping, so the tracked record keeps the requested id
            // whatever the mapper copied.
            dashboardInDb.Id = id;
            
            // The Items collection is marked unmodified so that updating the dashboard graph
            // leaves items alone. The item repository call below handles them instead.
            _db.Update(dashboardInDb).Collection(d => d.Items).IsModified = false;

            //  Update dashboard items logic is external

            OperationResult operationResult;
            using (_traceLogger.DeriveTraceEventsLogScope("Update dashboard items"))
                operationResult = await _dashboardItemRepositoryService.UpdateDashboardItemsAsync(dashboardItems?.ToList(), id,
                application.Id, cToken);

            // An item update error returns before SaveChanges, so the mapped dashboard changes are
            // not saved in this call.
            if (operationResult.Status == StatusOperation.Error)
            {
                _logger.LogError(operationResult.Exception.ToString());
                return OperationResult.Error<Dashboard>(operationResult.Exception);
            }

            using (_traceLogger.DeriveTraceEventsLogScope("Save dashboard changes"))
                await _db.SaveChangesAsync(cToken);

            // The success result wraps the caller's entity, not the tracked dashboardInDb.
            var result = OperationResult.Success(entity);

            using (_traceLogger.DeriveTraceEventsLogScope("Clear dashboard related user state"))
            {
                // These cleanups run only after a successful save, so they reset user state that
                // was built against the old dashboard.
                await _userFilterService.DeleteUserFiltersByDashboardIdAsync(dashboardInDb.Id, true, cToken);
                await _usersActiveTabsService.DeleteSavedUserTabsAsync(id);
            }

            await _auditService.AddEventAuditRecordAsync(LoggableAction.UPDATE, "dashboard", dashboardInDb.Name, dashboardInDb.Id,
                "Success", "Dashboard was edited");

            using (_traceLogger.DeriveTraceEventsLogScope("Delete autosaved dashboard data"))
                await _autoSavedDashboardDataService.DeleteAsync(id);

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while updating dashboard");
            return OperationResult.Error<Dashboard>(e);
        }
    }
}
