/*
 * Builds dashboard data for the signed-in user: up to ten most-visited dashboards still accessible
 * to them, the first dashboard to open, and an error-catching wrapper around item preparation.
 * Queries are built on the database context and narrowed through the resource service's access
 * checks before being shaped into view models. Services and context come from other parts of this
 * partial class.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace ZaldeTec.Services.RepositoryService 
{
    using ZaldeTec.Core;
    using ZaldeTec.ViewModels.Dashboard.Item;
    public sealed partial class DashboardService
    {

        public async Task<IOperationResult<List<FavouriteDashboard>>> GetPopularDashboards(ClaimsPrincipal user)
        {
            var userId = await _usersService.GetUserIdByName(user.Identity.Name);
            var forUser = _db.DashboardVisits.Include(i => i.Dashboard)
                .ThenInclude(d => d.Application)
                .Where(fd => fd.UserId == userId);
            // Access is checked only against dashboards the user has visited, and separately
            // against their applications.
            var accessibleDashboards = await _resourceService.GetAccessibleResources<Models.Dashboard>(user, ResourceType.Dashboard,
                forUser.Select(x => x.Dashboard));
            var accessibleApplications = await _resourceService.GetAccessibleResources<Application>(user, ResourceType.Application,
                forUser.Select(x => x.Dashboard.Application));

            // A visit counts only when both the dashboard and its application are accessible; e.g.
            // visit counts 9, 4, 7 give the order 9, 7, 4, capped at ten rows.
            var fdd = forUser.Where(fd => accessibleDashboards.Contains(fd.Dashboard) && accessibleApplications.Contains(fd.Dashboard.Application))
                    .OrderByDescending(fd => fd.VisitCount).Take(10);

            var resourceOperations = await _resourceService.GetAccessOperationsResourcesAsync<Models.Dashboard>(user, ResourceType.Dashboard, fdd.Select(x => x.Dashboard));
            var userFavouriteDashboards = _db.FavouriteDashboards.Where(w => w.UserId == userId);
            // The favourite flag is true when any favourite row of this user names the dashboard.
            var result = fdd.Select(x => new FavouriteDashboard(x.Dashboard.Id, x.Dashboard.Name, x.Dashboard.Description, x.Dashboard.Icon,
                userFavouriteDashboards.Any(ufd => ufd.DashboardId == x.DashboardId), new ResourceModifierViewModel() { Self = resourceOperations[x.Dashboard] })).ToList();

            return OperationResult.Success(result);
        }

        public async Task<Models.Dashboard> GetUserFirstDashboardAsync(ClaimsPrincipal user)
        {
            var accessibleDashboards = await _resourceService.GetAccessibleResources<Models.Dashboard>(user, ResourceType.Dashboard);
            // Default dashboards come first, then lower Order, with Id breaking ties; yields null
            // when nothing is accessible.
            var res = accessibleDashboards
                .Include(d => d.Application)
                .OrderByDescending(d => d.IsDefault)
                .ThenBy(d => d.Order)
                .ThenBy(d => d.Id)
                .FirstOrDefault();
            return res;
        }

        public async Task<IOperationResult<List<DashboardItemViewModelTyped>>>
            DebugPrepareDashboardItemsAsync(List<DashboardItemViewModelTyped> items, Guid appId,
            int dashboardId)
        {
            try
            {
                var result = await PrepareDashboardItemsAsync(items, appId, dashboardId, true);
                return OperationResult.Success(result);
            }
            catch (Exception e)
            {
                // Any exception from preparation is returned as an error result instead of being
                // rethrown.
                return OperationResult.Error<List<DashboardItemViewModelTyped>>(e);
            }
        }
    }
}
