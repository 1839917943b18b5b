/*
 * Creates a dashboard for an application after a chain of checks: icon size, that the application
 * exists, that any named owner holds an active Pro license, and create access. Each failed check
 * returns an early result, and most also write a failed audit record. Once past the checks, the
 * dashboard gets the next sort order in its application and is saved, and only then are its
 * widgets saved against the new dashboard id. Finally the application's modified info is updated
 * and a success audit record is written.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.Dashboard.Item;
using LoggableAction = ZaldeTec.Core.Enums.LoggableActions.LoggableAction;

namespace ZaldeTec.Services.RepositoryService
{
    /// <summary>
    /// Сервис для работы с дашбордами
    /// </summary>
    public sealed partial class DashboardService
    {
        #region Методы (public)

        /// <summary>
        /// Метод создания дашборда
        /// </summary>
        /// <param name="dashboardItems">Виджеты дашборда</param>
        /// <param name="entity">Дашборд</param>
        /// <param name="accessUserId">Идентификатор пользователя для проверки доступа</param>
        /// <param name="cToken">Токен</param>
        public async Task<IOperationResult<Database.Entities.Dashboard>> Create(
            Database.Entities.Dashboard entity, 
            DashboardItemViewModelTyped[] dashboardItems = null,
            string accessUserId = null,
            CancellationToken cToken = default )
        {
            try
            {
                #region Проверим размер иконки

                // The limit is 102400 bytes (100 KB), and the message shows 102400 / 1024 = 100. A
                // null icon makes the lifted comparison false, so a dashboard without an icon
                // passes.
                if (entity.Icon?.Length > 102400)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0, "Failed", "Icon file size exceeds error");
                    return OperationResult.Error<Database.Entities.Dashboard>(
                        new Exception(_localizerShared["IconFileSizeExceedsError", 102400 / 1024].ToString()));
                }

                #endregion

                #region Проверим наличия приложения и владельца

                var applciation = await _db.Applications
                    .Include(a => a.Directory)
                    .Include(a => a.Dashboards)
                    .FirstOrDefaultAsync(a => a.Id == entity.ApplicationId, cToken); 

                if (applciation == null)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0, "Failed", "Application is not found");
                    return OperationResult.NotFound<Database.Entities.Dashboard>(new Exception(_localizerShared["ApplicationIsNotFound"].ToString()), entity);
                }

                // Only checked when an owner is set; a null or empty OwnerId skips the license
                // check.
                if (!string.IsNullOrEmpty(entity.OwnerId))
                {
                    var isActiveProUser = await _usersService.UserIsActivePro(entity.OwnerId);
                    if (!isActiveProUser)
                    {
                        return OperationResult.Error<Database.Entities.Dashboard>(
                            new Exception(_localizerShared["DashboardOwnerRequiresActiveProLicense"].ToString()));
                    }
                }

                #endregion
                
                #region Проверим доступ

                // Without accessUserId the facade is used as it is. Otherwise the check runs for
                // the given user.
                var accessChecker = string.IsNullOrEmpty(accessUserId) ? _accessCheckerFacade : _accessCheckerFacade.WithUser(accessUserId);
                var checkResult = await accessChecker.CheckCreateAsync<Database.Entities.Dashboard, int>(entity, cToken);
                if (!checkResult)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, 0, "Failed", "AccessDenied");
                    return OperationResult.AccessDenied<Database.Entities.Dashboard>(new Exception(_localizerShared["AccessDenied"].ToString()), entity);
                }

                #endregion

                #region Проверим sortOrder и вычислим, если необходимо

                var sortOrder = 1;
                // MaxAsync on a non-nullable int throws when no rows match, so the first dashboard
                // of an application takes the default of 1 instead.
                var anyInDb = await _db.Dashboards.AnyAsync(d => d.ApplicationId == entity.ApplicationId, cToken);
                if (anyInDb)
                {
                    var maxSortOrder = await _db.Dashboards
                        .Where(d => d.ApplicationId == entity.ApplicationId)
                        .MaxAsync(m => m.SortOrder, cToken);
                    // For example, if existing dashboards have sort orders 1, 2 and 5, the new one
                    // gets 6.
                    sortOrder = maxSortOrder + 1;
                }

                entity.SortOrder = sortOrder;

                #endregion

                RemoveJsItemsIfDisable(entity);

                // Flat graph configs sent on the incoming Application object are copied onto the
                // loaded application before the navigation is replaced.
                if (entity.Application?.FlatGraphConfigs != null)
                {
                    applciation.FlatGraphConfigs = entity.Application.FlatGraphConfigs;
                }

                // Pointing the navigation at the application loaded from this context lets EF Core
                // link the dashboard to that existing row.
                entity.Application = applciation;
                
                await _db.AddAsync(entity, cToken);
                // Saving here assigns entity.Id, which the widget save below needs.
                await _db.SaveChangesAsync(cToken);

                if (dashboardItems is { Length: > 0 })
                {
                    // If a widget fails with Exception status, the dashboard is already saved, and
                    // an error is returned without the modified-info update or the success audit.
                    var updatedWidgets = await _dashboardItemRepositoryService.SaveNewDashboardItemRelatedAsync(
                        dashboardItems.ToList(), entity.Id, entity.ApplicationId, cToken);

                    // Ошибку возвращаем, если она произошла при создании одного из новых виджетов
                    if (updatedWidgets.Status == StatusOperation.Exception)
                    {
                       return OperationResult.Error<Database.Entities.Dashboard>(updatedWidgets.Exception);
                    }
                }

                // The result wraps the saved entity. The calls that follow do not change it.
                var result = OperationResult.Success<Database.Entities.Dashboard>(entity);

                await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(applciation.Id, entity.OwnerId, cToken);
                
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dashboard", entity.Name, entity.Id, "Success", "Dashboard was created");
                return result;
            }
            catch (Exception ex)
            {
                // Any exception thrown above, cancellation included, ends here and is returned as
                // an error result.
                _logger.LogError(ex, "An error occurred while creating dashboard");
                return OperationResult.Error<Database.Entities.Dashboard>(ex);
            }
        }
        
        #endregion
    }
}
