/*
 * Supplies query predicates for dashboard item actions, with Bind turning the configured
 * PropertyFilter into an expression over the action's properties.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;

namespace ZaldeTec.Repositories.Implementation.Action;

public sealed class DashboardItemActionRepositoryFilter : IQueryFilter<DashboardItemAction>
{
    public int[] DashboardItemIds { get; set; }

    public PropertyFilter<int> DashbiardItemActionId { get; set; }

    public IEnumerable<System.Linq.Expressions.Expression<Func<DashboardItemAction, bool>>> GetFilters()
    {
        return this.Bind(bind =>
        {
            // DashbiardItemActionId is matched against the action's own Id, not a dashboard item
            // id.
            bind.Add(DashbiardItemActionId, x => x.Id);
        });
    }
}
