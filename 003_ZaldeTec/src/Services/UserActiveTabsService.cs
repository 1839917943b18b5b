/*
 * Stores and clears each user's selected tab index for dashboard items in the database through
 * Entity Framework Core. Saving looks up the item and its dashboard, checks that the current user
 * may read that dashboard, and then inserts or updates one row keyed by user and item. Each row
 * also records the dashboard id, so deleting by dashboard removes the saved tabs of every user at
 * once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.UserActiveTabs;

namespace ZaldeTec.Services;

/// <inheritdoc/>
public sealed class UserActiveTabsService : IUsersActiveTabsService
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IUsersService _usersService;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IStringLocalizer<SharedResource> _sharedResourcelocalizer;

    /// <summary>
    /// Initialize <see cref="UserActiveTabsService"/> entity.
    /// </summary>
    /// <param name="dbContext">ZaldeTec database context.</param>
    /// <param name="usersService">Users service.</param>
    /// <param name="accessCheckerFacade">Access checker facade.</param>
    /// <param name="sharedResourcelocalizer">Shared resources localizer.</param>
    public UserActiveTabsService(ZaldeTecDatabaseContext dbContext,
                                 IUsersService usersService,
                                 IAccessCheckerFacade accessCheckerFacade,
                                 IStringLocalizer<SharedResource> sharedResourcelocalizer)
    {
        _dbContext = dbContext;
        _usersService = usersService;
        _accessCheckerFacade = accessCheckerFacade;
        _sharedResourcelocalizer = sharedResourcelocalizer;
    }

    /// <inheritdoc/>
    public async Task<IOperationResult> SaveUserActiveTabAsync(ActiveTabViewModel model)
    {
        // The item is read without tracking because it is never modified, and its Dashboard is
        // included so the access check below has the parent entity.
        var item = await _dbContext.DashboardItems
                                   .AsNoTracking()
                                   .Include(x => x.Dashboard)
                                   .FirstOrDefaultAsync(d => d.Id == model.ItemId);
        if (item == null)
        {
            return OperationResult.NotFound(new Exception(_sharedResourcelocalizer["DashboardItemIsNotFound"].ToString()));
        }

        var userId = await _usersService.GetCurrentUserIdAsync();
        // Read access to the parent dashboard is all that is required, because the saved tab only
        // affects this user's view.
        var allowed = await _accessCheckerFacade.CheckAsync<Dashboard, int>(item.Dashboard, AllowOperationType.Read);
        if (!allowed)
        {
            return OperationResult.AccessDenied(new Exception(_sharedResourcelocalizer["AccessDenied"].ToString()));
        }

        // This query is tracked so that a found row can be changed and persisted by the same
        // context.
        var activeTabEntity = await _dbContext.UserActiveTabs
                                              .FirstOrDefaultAsync(u => u.UserId == userId && u.ItemId == model.ItemId);
        if (activeTabEntity == null)
        {
            // DashboardId is copied from the item so that DeleteSavedUserTabsAsync can later find
            // this row by dashboard alone.
            _dbContext.UserActiveTabs.Add(new UserActiveTabs()
            {
                ItemId = model.ItemId,
                UserId = userId,
                DashboardId = item.DashboardId,
                ActiveTabIndex = model.ActiveTabIndex,
            });
        }
        else
        {
            activeTabEntity.ActiveTabIndex = model.ActiveTabIndex;
            _dbContext.Update(activeTabEntity);
        }

        // This one save commits either the insert or the update.
        await _dbContext.SaveChangesAsync();

        return OperationResult.Success();
    }

    /// <inheritdoc/>
    public async Task<IOperationResult> DeleteSavedUserTabsAsync(int dashboardId)
    {
        var dashboard = await _dbContext.Dashboards
                                        .AsNoTracking()
                                        .FirstOrDefaultAsync(d => d.Id == dashboardId);
        if (dashboard == null)
        {
            return OperationResult.NotFound();
        }

        // This matches rows from all users, not just the current one.
        var activeTabEntities = await _dbContext.UserActiveTabs.Where(x => x.DashboardId == dashboardId).ToListAsync();
        // When nothing matches, the save is skipped and the method still returns Success.
        if (activeTabEntities.Any())
        {
            _dbContext.UserActiveTabs.RemoveRange(activeTabEntities);
            await _dbContext.SaveChangesAsync();
        }

        return OperationResult.Success();
    }
}
