/*
 * Saves, resets and reads each current user's applied dashboard filters per application, stored as
 * AppliedUserFilter rows keyed by user id and application id. Each public method returns
 * AccessDenied unless the resource service grants Read on the application, and on the dashboard
 * too for the dashboard-based calls. The user comes from the principal in the current HTTP
 * context, and the user id from the users service. A filter payload is a list of filter groups,
 * each a list of DataConfigItem. The dashboard reset path turns the application's own filters into
 * a user row whose items are all flagged deleted with their values cleared.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services;

public sealed class UsersFiltersService
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IResourceService _resourceService;
    private readonly IUsersService _usersService;

    private readonly IStringLocalizer<SharedResource> _localizerShared;
    /// <summary>
    /// Every method reads HttpContext.User through this accessor without a null check, so calls are
    /// meant to run inside an HTTP request.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;


    public UsersFiltersService( ZaldeTecDatabaseContext dbContext, IResourceService resourceService, IUsersService usersService, IStringLocalizer<SharedResource> localizerShared, IHttpContextAccessor httpContextAccessor)
    {
        _dbContext = dbContext;
        _resourceService = resourceService;
        _usersService = usersService;
        _localizerShared = localizerShared;
        _httpContextAccessor = httpContextAccessor;
    }



    /// <summary>
    /// Creates or updates the current user's filter row for the dashboard's application. The
    /// dashboard lookup loads its Application so that the application access check can read its id.
    /// </summary>
    public async Task<IOperationResult> SaveAppliedApplicationUserFiltersAsync(int dashboardId, List<List<DataConfigItem>> appliedFilters)
    {
        var targetDashboard = await _dbContext.Dashboards
            .Include(d => d.Application)
            .ThenInclude(a => a.Directory)
            .FirstOrDefaultAsync(d => d.Id == dashboardId);
        if (targetDashboard == null)
        {
            return OperationResult.NotFound();
        }

        //Разрешено просматривать дашборд
        if (!await _resourceService.IsResourceAccessible(_httpContextAccessor.HttpContext.User, ResourceType.Dashboard, targetDashboard.Id.ToString(), ZaldeTecOperations.Read))
        {
            return OperationResult.AccessDenied();
        }

        //Разрешено просматривать приложение
        if (!await _resourceService.IsResourceAccessible(_httpContextAccessor.HttpContext.User, ResourceType.Application, targetDashboard.Application.Id.ToString(), ZaldeTecOperations.Read))
        {
            return OperationResult.AccessDenied();
        }

        var userId = await _usersService.GetCurrentUserIdAsync();

        // Only the first matching row is loaded and changed; the query leaves any other rows for
        // the same user and application as they are.
        var appliedUserFilter = await _dbContext.AppliedUserFilters
            .Where(f => f.UserId == userId && f.ApplicationId == targetDashboard.ApplicationId)
            .FirstOrDefaultAsync();


        if (appliedUserFilter == null)
        {
            _dbContext.AppliedUserFilters.Add(new AppliedUserFilter()
            {
                ApplicationId = targetDashboard.ApplicationId,
                UserId = userId,
                AppliedFiltersTyped = appliedFilters
            });
        }
        else
        {
            // A stored list that is null or empty is replaced outright by the incoming list, even
            // when the incoming list is itself null or empty.
            if(appliedUserFilter.AppliedFiltersTyped == null || appliedUserFilter.AppliedFiltersTyped.Count == 0)
            {
                appliedUserFilter.AppliedFiltersTyped = appliedFilters;
            }
            else if(appliedFilters != null && appliedFilters.Count > 0)
            {
                //keep old filters marked as deleted
                var oldFilters = appliedUserFilter.AppliedFiltersTyped.Where(x => x.Any(y => y.Properties.IsDeleted.HasValue && y.Properties.IsDeleted.Value)).ToList();
                // Union keeps stored groups that hold at least one deleted item and then appends
                // the incoming groups. Stored groups with no deleted item are dropped. Example:
                // stored A (has a deleted item) and B, incoming C and D, gives A, C, D. Inner
                // lists compare by reference, so Union only removes a group that is the same list
                // object.
                appliedUserFilter.AppliedFiltersTyped = oldFilters.Union(appliedFilters).ToList();
            }

            // The row is marked modified even when the incoming list was empty and the stored
            // filters were kept unchanged.
            _dbContext.Update(appliedUserFilter);
        }

        await _dbContext.SaveChangesAsync();

        return OperationResult.Success();
    }

    /// <summary>
    /// Resets the user's filters for the dashboard's application. It deletes the user's rows, then
    /// seeds a new row from the application's own filters with every item cleared and flagged
    /// deleted.
    /// </summary>
    public async Task<IOperationResult> DeleteAppliedApplicationUserFiltersByDashboardIdAsync(int dashboardId)
    {
        var targetDashboard = await _dbContext.Dashboards
            .Include(d => d.Application)
            .ThenInclude(a => a.Directory)
            .FirstOrDefaultAsync(d => d.Id == dashboardId);
        if (targetDashboard == null)
        {
            // Unlike the save method, this NotFound carries a localized message.
            return OperationResult.NotFound(_localizerShared["DashboardIsNotFound"]);
        }

        //Разрешено просматривать дашборд
        if (!await _resourceService.IsResourceAccessible(_httpContextAccessor.HttpContext.User, ResourceType.Dashboard, targetDashboard.Id.ToString(), ZaldeTecOperations.Read))
        {
            return OperationResult.AccessDenied();
        }

        //Разрешено просматривать приложение
        if (!await _resourceService.IsResourceAccessible(_httpContextAccessor.HttpContext.User, ResourceType.Application, targetDashboard.Application.Id.ToString(), ZaldeTecOperations.Read))
        {
            return OperationResult.AccessDenied();
        }

        var userId = await _usersService.GetCurrentUserIdAsync();

        var appliedUserFilters = await _dbContext.AppliedUserFilters
            .Where(f => f.UserId == userId && f.ApplicationId == targetDashboard.ApplicationId)
            .ToListAsync();

        if (appliedUserFilters.Count > 0)
        {
            _dbContext.AppliedUserFilters.RemoveRange(appliedUserFilters);
            // The removal is saved on its own before the new row is added. If the second save
            // fails, the user is left with no row for the application.
            await _dbContext.SaveChangesAsync();
        }

        if (targetDashboard.Application.AppliedFiltersTyped != null && targetDashboard.Application.AppliedFiltersTyped.Count > 0)
        {
            var applicationFilters = targetDashboard.Application.AppliedFiltersTyped;
            // SelectMany flattens the groups, so every item is changed. Example: groups of 3 and 1
            // items give 4 items with IsDeleted true and empty Values.
            foreach (var filterItem in applicationFilters.SelectMany(applicationFilter => applicationFilter))
            {
                filterItem.Properties.IsDeleted = true;
                filterItem.Properties.Values = new List<string>();
            }

            // The new row gets the same list object that was just changed on the loaded
            // Application, not a separate copy.
            _dbContext.AppliedUserFilters.Add(new AppliedUserFilter()
            {
                ApplicationId = targetDashboard.ApplicationId,
                UserId = userId,
                AppliedFiltersTyped = applicationFilters
            });
            await _dbContext.SaveChangesAsync();
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Removes every row of the current user for the application id. There is no check that the
    /// application exists, and the method succeeds when nothing matched.
    /// </summary>
    public async Task<IOperationResult> DeleteAppliedUserFiltersAsync(int appId)
    {


        //Разрешено просматривать приложение
        if (!await _resourceService.IsResourceAccessible(_httpContextAccessor.HttpContext.User, ResourceType.Application, appId.ToString(), ZaldeTecOperations.Read))
        {
            return OperationResult.AccessDenied();
        }

        var userId = await _usersService.GetCurrentUserIdAsync();

        var appliedUserFilters = await _dbContext.AppliedUserFilters
            .Where(f => f.UserId == userId && f.ApplicationId == appId)
            .ToListAsync();

        if (appliedUserFilters.Any())
        {
            _dbContext.AppliedUserFilters.RemoveRange(appliedUserFilters);
            await _dbContext.SaveChangesAsync();

        }

        return OperationResult.Success();
    }


    /// <summary>
    /// Returns the application's own filter list, not a user row, and may return null when the
    /// application has none stored.
    /// </summary>
    public async Task<IOperationResult<List<List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem>>>> GetApplicationFiltersAsync(int appId)
    {
        //Разрешено просматривать приложение
        var application = await _dbContext.Applications
            .Where(f => f.Id == appId)
            .FirstOrDefaultAsync();
        // Existence is checked before access, so an unknown id yields NotFound whatever the
        // caller's rights.
        if (application == null)
        {
            return OperationResult.NotFound<List<List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem>>>();
        }
        if (!await _resourceService.IsResourceAccessible(_httpContextAccessor.HttpContext.User, ResourceType.Application, appId.ToString(), ZaldeTecOperations.Read))
        {
            return OperationResult.AccessDenied<List<List<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem>>>();
        }

        return OperationResult.Success(application.AppliedFiltersTyped);
    }

    /// <summary>
    /// Returns all of the current user's rows for the application. The list is empty when none are
    /// stored.
    /// </summary>
    public async Task<IOperationResult<List<AppliedUserFilter>>> GetAppliedUsersFiltersAsync(int appId)
    {
        //Разрешено просматривать приложение
        if (!await _resourceService.IsResourceAccessible(_httpContextAccessor.HttpContext.User, ResourceType.Application, appId.ToString(), ZaldeTecOperations.Read))
        {
            return OperationResult.AccessDenied<List<AppliedUserFilter>>();
        }

        var userId = await _usersService.GetCurrentUserIdAsync();

        var appliedUserFilters = await _dbContext.AppliedUserFilters
            .Where(f => f.ApplicationId == appId && f.UserId == userId)
            .ToListAsync();

        return OperationResult.Success(appliedUserFilters);
    }


}
