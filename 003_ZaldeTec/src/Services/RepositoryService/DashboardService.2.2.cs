/*
 * Creates dashboards and copies dashboard items for the partial DashboardService class. Creating a
 * dashboard first checks the icon size, then loads the owning application and checks create
 * permission. It then gives the dashboard the next sort order in its application and saves it,
 * then saves its items through the dashboard item repository service. After that it notifies the
 * resource mediator, updates the application's modified info and writes an audit record. Failures
 * before the save are audited and returned as typed operation results, and any thrown exception is
 * logged and returned as an error. Copying loads an item, moves it so it does not sit on an
 * existing item of the target dashboard, and saves it as a new item there.
 */
using System.Text.Json;
using System.Web;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZaldeTec.Common;
using ZaldeTec.Common.AccessChecker;
using ZaldeTec.Common.Constants;
using ZaldeTec.Common.Enums;
using ZaldeTec.Configs;
using ZaldeTec.Configs.Db;
using ZaldeTec.Configs.RabbitMq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.ViewModels;
using ZaldeTec.Core.ViewModels.AccessSettings;
using ZaldeTec.Core.ViewModels.FilterItemCascades;
using ZaldeTec.Core.ViewModels.FilterItemConnections;
using ZaldeTec.Core.ViewModels.FilterItems;
using ZaldeTec.Filters;
using ZaldeTec.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.Enums;
using ZaldeTec.RabbitMq.Notification;
using ZaldeTec.Services.HangfireService.Runners;
using ZaldeTec.Services.InitializationService.Constants;
using ZaldeTec.Services.InternalNotificationService;
using ZaldeTec.Services.NotificationHistories.RabbitMQService;
using ZaldeTec.Services.RepositoryService.Access;
using ZaldeTec.Services.UserAttributeSettings;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.Additional;
using ZaldeTec.ViewModels.Dashboard.ConditionalFormatting;
using ZaldeTec.ViewModels.Dashboard.CustomValues;
using ZaldeTec.ViewModels.Dashboard.FilterItemLocalization;
using ZaldeTec.ViewModels.Dashboard.FilterItemTreeView;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.FilterItem.DateTimeRange;
using ZaldeTec.ViewModels.FilterItem.DateTimeRangeFilterItem;
using ZaldeTec.ViewModels.FilterItem.DateTimeRangeType;
using ZaldeTec.ViewModels.FilterItem.ParameterBooleanFilterItem;
using ZaldeTec.ViewModels.FilterItem.ParameterDateFilterItem;
using ZaldeTec.ViewModels.FilterItem.ParameterNumberFilterItem;
using ZaldeTec.ViewModels.FilterItem.ParameterStringFilterItem;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardService
    {
        /// <summary>
        /// The dashboard must be saved before its items, because the items are written against the
        /// Id that the save assigns.
        /// </summary>
        public async Task<IOperationResult<Dashboard>> AddDashboardAsync(Dashboard entity, ZaldeTec.ViewModels.Dashboard.Item.DashboardItemViewModelTyped[] dashboardItems, CancellationToken cToken)
        {
            try
            {
                // A null icon passes this check. The limit is 102400 bytes, which is 100 KiB, and
                // the 100 passed to the localized message matches it.
                if (entity.Icon is { Length: > 102400 })
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0, "Failed", "Icon file size exceeds error");

                    return OperationResult.Error<Dashboard>(new Exception(_localizer["IconFileSizeExceedsError", 100].ToString()));
                }
                // The tracked application loaded here is later put on entity.Application. EF Core
                // then links the new dashboard to this existing row rather than tracking the
                // incoming navigation object as a new application.
                var application = await _db.Applications
                    .Include(a => a.Directory)
                    .Include(a => a.Dashboards)
                    .FirstOrDefaultAsync(a => a.Id == entity.ApplicationId, cToken);

                if (application == null)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0, "Failed", "Application is not found");

                    return OperationResult.NotFound<Dashboard>(new Exception(_localizerShared["ApplicationIsNotFound"].ToString()), entity);
                }

                // Permission is checked against the dashboard's own OwnerId, which is also used
                // later to update the application's modified info.
                if (!await _accessCheckerFacade.CheckAsync<Dashboard, int>(AllowOperationType.Create, entity, entity.OwnerId, cToken))
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0, "Failed", "AccessDenied");

                    return OperationResult.AccessDenied<Dashboard>(new Exception(_localizerShared["AccessDenied"].ToString()), entity);
                }

                // The AnyAsync guard is needed because MaxAsync over an empty sequence of
                // non-nullable ints throws. For example, existing sort orders 1, 2 and 5 give 6,
                // and an application with no dashboards gives 1.
                var sortOrder = 1;
                if (await _db.Dashboards.AnyAsync(d => d.ApplicationId == entity.ApplicationId, cToken))
                {
                    sortOrder = await _db.Dashboards.Where(m => m.ApplicationId == entity.ApplicationId).MaxAsync(m => m.SortOrder, cToken) + 1;
                }
                entity.SortOrder = sortOrder;

                RemoveJsItemsIfDisable(entity);

                // Graph configs are copied onto the tracked application only when the caller
                // supplied them. The same SaveChangesAsync then persists them along with the
                // dashboard.
                if (entity.Application?.FlatGraphConfigs != null)
                    application.FlatGraphConfigs = entity.Application.FlatGraphConfigs;
                entity.Application = application;


                await _db.AddAsync(entity, cToken);
                // This save assigns entity.Id, which the item update below depends on.
                await _db.SaveChangesAsync(cToken);

                // A null or empty item array skips the item update.
                if (dashboardItems?.Length > 0)
                {
                    var identityResult = await _dashboardItemRepositoryService.UpdateDashboardItemsAsync( dashboardItems?.ToList(), entity.Id, entity.ApplicationId, cToken);

                    // If the item update fails, the dashboard saved above stays in the database.
                    // The error is returned without an audit record.
                    if (identityResult.Status == StatusOperation.Error)
                    {
                        return OperationResult.Error<Dashboard>(identityResult.Exception);
                    }
                }

                await _resourceMediator.Notify(entity);

                var result = OperationResult.Success(entity);


                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, entity.OwnerId,
                    cToken);

                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, entity.Id, "Success", "Dashboard was created");

                return result;
            }
            catch (Exception ex)
            {
                // An exception anywhere in the method ends here, and no audit record is written
                // for it.
                _logger.LogError(ex, "An error occurred while creating dashboard");

                return OperationResult.Error<Dashboard>(ex);
            }
        }

        /// <summary>
        /// The item is loaded by itemId and compared against the items already on inputDashboardId.
        /// The target dashboard may differ from the source, so items can be copied across
        /// dashboards.
        /// </summary>
        public async Task<IOperationResult<DashboardItemViewModelTyped>> CopyDashboardItemAsync(int? itemId, int inputDashboardId)
        {
            var item = await _dashboardItemRepositoryService.GetDashboardItemViewModelAsync(itemId);

            var operationResult = await _dashboardItemRepositoryService.GetDashboarditemsListAsync(inputDashboardId);

            var allItems = operationResult.Entity;

            if (operationResult is { Status: StatusOperation.Success })
            {
                for (int i = 0; i < 5; i++)
                {
                    // The new X moves 25 to the left if that stays positive, otherwise 25 to the
                    // right, and Y moves 25 up. For example, X=10 and Y=40 give X=35 and Y=15.
                    var newItemPositionX = (item.PositionX - 25) > 0 ? (item.PositionX - 25) : (item.PositionX + 25);

                    var isPositionCopied = allItems.Any(dashbaordItem => dashbaordItem.PositionX == newItemPositionX &&
                                                                               dashbaordItem.PositionY == (item.PositionY - 25));

                    // The shifted position is applied only if no existing item sits exactly there.
                    // Otherwise the copy keeps the source coordinates.
                    if (!isPositionCopied)
                    {
                        item.PositionX = newItemPositionX;

                        item.PositionY -= 25;

                        break;
                    }
                }

                // If moving up pushed Y below zero, the copy goes 25 below the lowest existing
                // item instead. For example, Y=10 becomes -15, and with a maximum existing Y of
                // 300 the copy is placed at 325.
                if (item.PositionY < 0)
                {
                    var maxPositionY = allItems.Max(dashboardItem => dashboardItem.PositionY);

                    item.PositionY = maxPositionY + 25;
                }
            }

            // The Id is cleared and DashboardId is set to the target before AddItemAsync, so the
            // copy is saved as a separate item on inputDashboardId.
            item.Id = 0;

            item.DashboardId = inputDashboardId;

            var saveItemResult = await _dashboardItemRepositoryService.AddItemAsync(item);

            if (saveItemResult is { Status: StatusOperation.Success })
            {
                // The returned item carries the adjusted position and the target dashboard Id.
                return OperationResult.Success(item);
            }
            else if (operationResult.Status == StatusOperation.NotFound)
            {
                return OperationResult.NotFound<DashboardItemViewModelTyped>(saveItemResult.Exception, item);
            }
            else if (operationResult.Status == StatusOperation.AccessDenied)
            {
                return OperationResult.AccessDenied<DashboardItemViewModelTyped>(saveItemResult.Exception, item);
            }
            else
            {
                return OperationResult.Error<DashboardItemViewModelTyped>(saveItemResult.Exception);
            }
        }
    }
