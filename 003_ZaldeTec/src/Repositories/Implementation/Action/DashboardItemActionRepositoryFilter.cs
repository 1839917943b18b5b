/*
 * Builds query predicates over DashboardItemAction entities by passing a property filter and its
 * selector to QueryFilterExtension.Bind.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
namespace ZaldeTec.Repositories.Implementation.Action;

public sealed class DashboardItemActionRepositoryFilter : IQueryFilter<DashboardItemAction>
{
    public int[] DashboardItemIds { get; set; }
    public Core.Query.Filters.PropertyFilter<int> DashbiardItemActionId { get; set; }

    public IEnumerable<Expression<Func<DashboardItemAction, bool>>> GetFilters()
    {
        return QueryFilterExtension.Bind(this, bind =>
        {
            // DashbiardItemActionId is compared against the action's own Id, not against a
            // dashboard item id.
            bind.Add<int>(DashbiardItemActionId, x => x.Id);
        });
    }
}
