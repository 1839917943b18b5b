/*
 * Remembers, per user and dashboard item, which tab index was last open, and clears those records
 * for a whole dashboard. Saving loads the item with its parent dashboard, gets the current user,
 * checks read access on that dashboard, then inserts or updates one UserActiveTabs row keyed by
 * user and item. Deleting loads every row tied to a dashboard id and removes them in one save.
 * Missing records and denied access come back as IOperationResult values rather than thrown
 * exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.UserActiveTabs;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
 
namespace ZaldeTec.Services
{
    /// <summary>
    /// Предоставляет функциональность для управления вкладками дэшборда.
    /// </summary>
    public sealed class UserActiveTabsService : IUsersActiveTabsService
    {
        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly IUsersService _usersService;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private readonly IStringLocalizer<SharedResource> _sharedResourcelocalizer;

        public UserActiveTabsService(
            ZaldeTecDatabaseContext dbContext,
            IUsersService usersService,
            IAccessCheckerFacade accessCheckerFacade,
            IStringLocalizer<SharedResource> sharedResourcelocalizer)
        {
            _dbContext = dbContext;
            _usersService = usersService;
            _accessCheckerFacade = accessCheckerFacade;
            _sharedResourcelocalizer = sharedResourcelocalizer;
        }

        /// <summary>
        /// Сохранить открытую вкладку пользователем
        /// </summary>
        public async Task<IOperationResult> SaveUserActiveTabAsync(ActiveTabViewModel model)
        {
            // The item is read without tracking, and Dashboard is included so access can be
            // checked against the parent and its DashboardId copied into a new row.
            var dashboardItem = await _dbContext
                .DashboardItems
                .AsNoTracking()
                .Include(x => x.Dashboard)
                .FirstOrDefaultAsync(d => d.Id == model.ItemId);

            if (dashboardItem == null)
                return OperationResult.NotFound(new Exception(_sharedResourcelocalizer["DashboardItemIsNotFound"].ToString()));

            // The current user id serves both as the subject of the access check and as part of
            // the saved row's key.
            var userId = await _usersService.GetCurrentUserIdAsync();

            // Read permission on the parent dashboard, not on the item itself, decides whether
            // saving may go on; false returns before any write.
            var accessIsGranted = await _accessCheckerFacade.CheckAsync(dashboardItem.Dashboard, AllowOperationType.Read, userId);

            if (!accessIsGranted)
                return OperationResult.AccessDenied(new Exception(_sharedResourcelocalizer["AccessDenied"].ToString()));

            // The user id and item id together identify the saved tab; if several rows matched,
            // only the first would change.
            var userActiveTabItem = await _dbContext.UserActiveTabs.FirstOrDefaultAsync(
                u => u.UserId == userId && u.ItemId == model.ItemId);

            if (userActiveTabItem == null)
            {
                _dbContext.UserActiveTabs.Add(
                    new UserActiveTabs
                    {
                        ItemId = model.ItemId,
                        UserId = userId,
                        DashboardId = dashboardItem.DashboardId,
                        ActiveTabIndex = model.ActiveTabIndex
                    });
            }
            else
            {
                userActiveTabItem.ActiveTabIndex = model.ActiveTabIndex;
                _dbContext.Update(userActiveTabItem);
            }

            // A single SaveChangesAsync commits whichever of the insert or the update was staged.
            await _dbContext.SaveChangesAsync();

            return OperationResult.Success();
        }

        public async Task<IOperationResult> DeleteSavedUserTabsAsync(int dashboardId)
        {
            // Only existence is checked; a missing id returns NotFound without an exception,
            // unlike the item lookup in the save method.
            var dashboard = await _dbContext.Dashboards.AsNoTracking().FirstOrDefaultAsync(d => d.Id == dashboardId);

            if (dashboard == null)
                return OperationResult.NotFound();

            // The filter is on dashboard id alone, so rows of every user for this dashboard are
            // loaded and removed.
            var userActiveTabs = await _dbContext.UserActiveTabs.Where(u => u.DashboardId == dashboardId).ToListAsync();
            
            // With no matching rows the save is skipped, yet an existing dashboard still yields
            // Success.
            if (userActiveTabs.Any())
            {
                _dbContext.UserActiveTabs.RemoveRange(userActiveTabs);
                await _dbContext.SaveChangesAsync();
            }

            return OperationResult.Success();
        }
    }
}
