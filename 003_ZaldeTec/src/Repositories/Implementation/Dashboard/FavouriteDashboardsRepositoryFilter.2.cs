/*
 * Builds predicates over favourite dashboards from a user id filter and a dashboard id filter,
 * each bound to the matching column. FavouriteDashboardsRepository applies them through
 * ApplyFilter.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed record FavouriteDashboardsRepositoryFilter : IQueryFilter<FavouriteDashboard>
{
    public PropertyFilter<string> UserId { get; set; }
    
    public PropertyFilter<int> DashboardId { get; set; }

    public IEnumerable<Expression<Func<FavouriteDashboard, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(UserId, x => x.UserId);
            bindings.Add(DashboardId, x => x.DashboardId);
        });
    }
}
