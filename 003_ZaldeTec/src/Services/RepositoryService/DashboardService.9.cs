/*
 * Exposes a public entry point on DashboardService that prepares a list of typed dashboard item
 * view models for a given app and dashboard and returns them inside an operation result. The work
 * itself is done by an overload of the same name that takes an extra boolean; this method only
 * fixes that flag to true and wraps whatever list comes back.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.DataQuery;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Database.Entities;
using ZaldeTec.Formulas;
using ZaldeTec.Models.DataSourceExceptions;
using ZaldeTec.Models.Dashboard;
using ZaldeTec.Models.Dashboard.Item;
using ZaldeTec.Models.Dashboard.ItemTypes.Advanced;
using ZaldeTec.Models.Dashboard.ItemTypes.Advanced.Distribution;
using ZaldeTec.Models.Dashboard.ItemTypes.Advanced.Trends;
using ZaldeTec.Models.Dashboard.ItemTypes.Period;
using ZaldeTec.Models.Dashboard.ItemTypes.Period.Category;
using ZaldeTec.Models.Dashboard.OrganizationUnitVisibility;
using ZaldeTec.Models.DataSources.Saplink.DevExpress;
using ZaldeTec.Models.DataSources.Saplink.DevExpress.Cube;
using ZaldeTec.Models.DataSources.Snp.DevExpress;
using ZaldeTec.Models.DataSources.Snp.DevExpress.Cube;
using ZaldeTec.Models.Dtos.Dashboards.DataModel.Exceptions;
using ZaldeTec.Models.Dtos.Dashboards.DataModel.Item;
using ZaldeTec.Models.RolePermissions;
using ZaldeTec.Models.Security.Jwt;
using ZaldeTec.Models.Time;
using ZaldeTec.Models.Users;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DevExpress.Data.Async;
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
using Calc = ZaldeTec.Formulas.CalcExpr;
using AdvancedDashboardDataModel = ZaldeTec.Models.Dtos.Dashboards.DataModel.Item.AdvancedDashboardDataModel;
using LocalPocoContainer = ZaldeTec.Drawing.LocalPocoContainer;
using PeriodDashboardDataModel = ZaldeTec.Models.Dtos.Dashboards.DataModel.Item.PeriodDashboardDataModel;
using PropertyDashboardDataModel = ZaldeTec.Models.Dtos.Dashboards.DataModel.Item.PropertyDashboardDataModel;
using StructureDashboardDataModel = ZaldeTec.Models.Dtos.Dashboards.DataModel.Item.StructureDashboardDataModel;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardService : BaseUserSecurableService
{
    /// <summary>
    /// Callers get an IOperationResult rather than the bare list; appId, dashboardId and the same
    /// items list pass through unchanged to the overload.
    /// </summary>
    public async Task<IOperationResult<List<DashboardItemViewModelTyped>>> PrepareDashboardItemsAsync(
        List<DashboardItemViewModelTyped> items, Guid appId, int dashboardId)
    {
        // The result is always reported as success here: there is no try/catch, so any exception
        // thrown by the awaited overload reaches the caller instead of becoming a failed operation
        // result.
        return OperationResult.Success(
            await PrepareDashboardItemsAsync(items, appId, dashboardId, true));
    }
}
