/*
 * Two dashboard read operations for the current user, each wrapped in a success operation result.
 * The favourites method starts from the user's dashboard visit records and narrows them by read
 * access on both the dashboard and its owning application. It keeps the ten most visited, then
 * attaches the user's favourite flag and the access operations string for each one. That one visit
 * query is executed several times, so each later step sees the filters added before it. The
 * typed-items method takes the items returned by GetItemsAsync and converts each one to a view
 * model subclass chosen by its type name.
 */
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Html;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Shared;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Dashboard.Config;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Dashboards;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardService: BaseService
    {
        /// <summary>
        /// Returns at most ten dashboards, ordered by visit count from highest to lowest; a user
        /// with no visits gets an empty successful list.
        /// </summary>
        public async Task<IOperationResult<List<FavouriteDashboard>>> GetFavouriteDashboards() 
        {
            // The scope is disposed when the method returns, so the trace covers every query and
            // access check below.
            using var __ = _traceLogger.DeriveTraceEventsLogScope<TraceEventsLog>($"{nameof(DashboardService)}.{nameof(GetFavouriteDashboards)}");

            // All queries below are limited to this user id, both the visits and the favourite
            // flags.
            var userId = await _usersService.GetCurrentUserIdAsync();

            // Still only a query here; the Include chain loads Application and Directory with each
            // Dashboard, so the access checks below can read them.
            var dashboardVisits = _db.DashboardVisits
                .Include(i => i.Dashboard)
                .ThenInclude(d => d.Application)
                .ThenInclude(d => d.Directory)
                .Where(fd => fd.UserId == userId);

            // Each access check gets its own traced facade, so the dashboard and application
            // filters are logged under separate labels.
            var _facade = _accessCheckerFacade.WithTrace("Filter favourite dashboards by access");

            // Loads every dashboard the user has visited, before any access filter or limit.
            var dashboards = await dashboardVisits.Select(x => x.Dashboard).ToListAsync();

            // Keeps only the dashboards the current user may read.
            var accessibleDashboards = await _facade.AddAccessFilterAsync<Dashboard, int>(dashboards, AllowOperationType.Read);

            var __facade = _accessCheckerFacade.WithTrace("Filter favourite dashboard applications by access");

            // A second run of the same visit query, this time selecting each visited dashboard's
            // application for its own read check.
            var applications =  await dashboardVisits.Select(x => x.Dashboard.Application).ToListAsync();  

            var accessibleApplications = await __facade.AddAccessFilterAsync<Application, int>(applications, AllowOperationType.Read);

            // Both conditions must hold, so a readable dashboard inside an unreadable application
            // is dropped. Sorting comes before Take so the ten kept rows are the most visited;
            // with 12 accessible visits, counts 40, 25 and so on, only the top ten remain.
            dashboardVisits = dashboardVisits
                .Where(x => accessibleDashboards.Contains(x.Dashboard) && accessibleApplications.Contains(x.Dashboard.Application))
                .OrderByDescending(fd => fd.VisitCount)
                .Take(10);

            // Materialises the filtered top ten so that access operations are calculated only for
            // dashboards that will be returned.
            var dashboardsForOperations = await dashboardVisits.Select(x => x.Dashboard).ToListAsync();

            // Returns a dictionary keyed by dashboard entity, each value being that dashboard's
            // operations string.
            var operationsDictionary = await _accessCheckerFacade
                .WithTrace("Calculate favourite dashboard access modifiers")
                .GetAccessOperationsStringAsync<Dashboard, int>(dashboardsForOperations);

            // Rekeys by dashboard Id so the projection below can look values up by DashboardId;
            // ToDictionary throws if two keys share an Id.
            var operationsDictionaryLookup = operationsDictionary.ToDictionary(kv => kv.Key.Id, kv => kv.Value);

            // Left as a query so each row's favourite flag can be tested with Any inside the
            // projection.
            var userFavouriteDashboards = _db.FavouriteDashboards.Where(w => w.UserId == userId);

            // Runs the filtered, ordered top-ten query again and builds one FavouriteDashboard per
            // visit, taking Self from the lookup built above.
            return OperationResult.Success(
                await dashboardVisits
                .Select(d => new FavouriteDashboard(
                    d.Dashboard.Id,
                    d.Dashboard.Name, 
                    d.Dashboard.Description, 
                    d.Dashboard.Icon, 
                    userFavouriteDashboards.Any(ufd => ufd.DashboardId == d.DashboardId), 
                    new ResourceModifierViewModel
                    {
                        Self = operationsDictionaryLookup[d.DashboardId]
                    }))
                .ToListAsync()
                );
        }


        /// <summary>
        /// The switch returns one typed view model per item and keeps the input order; an empty
        /// item list gives an empty successful list.
        /// </summary>
        public async Task<IOperationResult<List<DashboardItemViewModelTyped>>> GetItemsAsTypedAsync(Guid appId, int dashboardId) 
        {
            // Only Value is used; the success state of the inner result is not checked here.
            var items = (await GetItemsAsync(appId, dashboardId)).Value;
            // Arms are tried from top to bottom and the first matching type name picks the
            // ConvertTo target; for example, a Kpi-type item becomes a KpiWidgetItemViewModel. A
            // type name that matches no arm throws ArgumentException, which leaves the method as
            // an exception, not as a failed result.
            return OperationResult.Success( 
                items.Select(item => item switch
                {
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Chart.Name => item.ConvertTo<ChartDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Style.Name => item.ConvertTo<StyleDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Shell.Name => item.ConvertTo<ShellDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Html.Name => item.ConvertTo<HtmlDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Kpi.Name => item.ConvertTo<KpiWidgetItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Grid.Name => item.ConvertTo<GridDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Table.Name => item.ConvertTo<TableDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Pivot.Name => item.ConvertTo<PivotDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Map.Name => item.ConvertTo<MapDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Image.Name => item.ConvertTo<ImageDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Gauge.Name => item.ConvertTo<GaugeDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Join.Name => item.ConvertTo<JoinDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Document.Name => item.ConvertTo<DocumentDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Chardonay.Name => item.ConvertTo<ChardonayDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Whiteboard.Name => item.ConvertTo<WhiteboardDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Geoj.Name => item.ConvertTo<GeojDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Radial.Name => item.ConvertTo<RadialDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.GeotlsMap.Name => item.ConvertTo<GeotlsMapDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.QTable.Name => item.ConvertTo<QTableDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.PivotNew.Name => item.ConvertTo<PivotNewDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Canvas.Name => item.ConvertTo<CanvasDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Php.Name => item.ConvertTo<PhpDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Echarts.Name => item.ConvertTo<EChartsDashboardItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.DashboardChart.Name => item.ConvertTo<DashboardChartItemViewModel>(),
                    DashboardItemViewModel chartItem when chartItem.Type == Dashboards.Config.Types.Scope.Name => item.ConvertTo<ScopeItemViewModel>(),
                    _ => throw new ArgumentException($"Unknown item type: {item.Type}")
                }).ToList());

        }
    }
}
