/*
 * Updates a stored dashboard from an incoming entity and item list, then clears per-user state
 * tied to it. It checks the icon size, loads the dashboard and target application, checks update
 * access, and deletes user explorations for the affected items. It then maps the entity onto the
 * tracked dashboard, hands item changes to the item repository service, notifies, saves and cleans
 * up. Early failures are audited as "Failed" and returned as typed results, and unexpected
 * exceptions are logged and returned as errors.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ViewModels;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardService
{
	public async Task<IOperationResult<Dashboard>> UpdateDashboardAsync(Dashboard entity, int id, ZaldeTec.ViewModels.Dashboard.Item.DashboardItemViewModelTyped[] dashboardItems, CancellationToken cToken)
	{
		try
		{
			// The limit is 1024 * 100 = 102400 bytes, so a 102401-byte icon fails; a null icon
			// skips the check.
			if (entity.Icon is { Length: > 1024 * 100 })
			{
				await _auditService.AddEventAuditRecordAsync(LoggableAction.Dashboard, "dashboard", entity.Name, id, "Failed", "Icon file size exceeds error");
				return OperationResult.Error<Dashboard>(new Exception(_localizer["IconFileSizeExceedsError", 100].ToString()));
			}

			var dashboard = await _db.Dashboards
				.Include(dashboard => dashboard.Application)
				.ThenInclude(application => application.Directory)
				.Include(dashboard => dashboard.Items)
				.FirstOrDefaultAsync(f => f.Id == id, cToken);

			if (dashboard is null)
			{
				await _auditService.AddEventAuditRecordAsync(LoggableAction.Dashboard, "dashboard", entity.Name, id, "Failed", "Dashboard is not found");
				return OperationResult.NotFound<Dashboard>(new Exception(_localizerShared["DashboardIsNotFound"].ToString()), entity);
			}

			var application = await _db.Applications
				.Include(a => a.Directory)
				.Include(a => a.Dashboards)
				.FirstOrDefaultAsync(a => a.Id == entity.ApplicationId, cToken);

			if (application is null)
			{
				await _auditService.AddEventAuditRecordAsync(LoggableAction.Dashboard, "dashboard", entity.Name, id, "Failed", "Application is not found");
				return OperationResult.NotFound<Dashboard>(new Exception(_localizerShared["ApplicationIsNotFound"].ToString()), entity);
			}

			// Access is checked against the stored dashboard but with the incoming OwnerId.
			var isAllowByAccess = await _accessCheckerFacade.CheckAsync<Dashboard, int>(AllowOperationType.Update, dashboard, entity.OwnerId);

			if (!isAllowByAccess)
			{
				await _auditService.AddEventAuditRecordAsync(LoggableAction.Dashboard, "dashboard", dashboard.Name, dashboard.Id, "Failed", "AccessDenied");
				return OperationResult.AccessDenied<Dashboard>(new Exception(_localizerShared["AccessDenied"].ToString()), entity);
			}

			if (entity.Application?.FlatGraphConfigs is not null)
			{
				dashboard.Application.FlatGraphConfigs = entity.Application.FlatGraphConfigs;
			}

			// The union removes duplicate ids: incoming {1,2} and existing {2,3} give {1,2,3}, so
			// explorations for both old and new items are covered.
			var allIds = dashboardItems?.Select(x => x.Id).Union(dashboard.Items.Select(x => x.Id)).ToList();

			// ExecuteDeleteAsync runs immediately in the database, outside the later
			// SaveChangesAsync.
			await _db.UserExplorations
				.Where(x => allIds.Contains(x.DashboardItemId))
				.ExecuteDeleteAsync(cToken);

			_mapper.Map(entity, dashboard);
			RemoveJsItemsIfDisable(dashboard);

			// Sets the key back to the loaded id after mapping, so the tracked row keeps it.
			dashboard.Id = id;

			// Marks the dashboard modified but excludes Items, which the item service updates
			// separately.
			_db.Update(dashboard).Collection(d => d.Items).IsModified = false;
			var updateDashboardItemsResult = await _dashboardItemRepositoryService.UpdateDashboardItemsAsync(dashboardItems?.ToList(), id, application.Id, cToken);

			if (updateDashboardItemsResult.Status == StatusOperation.Error)
			{
				_logger.LogError(updateDashboardItemsResult.Exception.ToString());
				return OperationResult.Error<Dashboard>(updateDashboardItemsResult.Exception);
			}

			await _resourceMediator.Notify(dashboard, ChangeType.Update);
			await _db.SaveChangesAsync(cToken);

			// The result wraps the incoming entity, not the tracked dashboard.
			var result = OperationResult.Success(entity);

			// These steps run after the save, so a failure here reaches the catch and reports an
			// error although the dashboard is already stored.
			await _userFilterService.DeleteUserFiltersByDashboardIdAsync(dashboard.Id, cToken);
			await _usersActiveTabsService.DeleteSavedUserTabsAsync(id);

			await _auditService.AddEventAuditRecordAsync(LoggableAction.Dashboard, "dashboard", dashboard.Name, dashboard.Id, "Success", "Dashboard was edited");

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

public sealed record FavouriteDashboard(int Id,
										 string Name,
										 string Description,
										 byte[] Icon,
										 bool IsFavorite,
										 ResourceModifierViewModel AccessModifiers);
