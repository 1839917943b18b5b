/*
 * Builds query predicates for dashboard item sorts. Each optional PropertyFilter is bound to a
 * sort value, either its own field id, its target-related flag, or the dashboard item id of its
 * field.
 */
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Entities.DataConfigsAdditional;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed record DashboardItemSortRepositoryFilter : IQueryFilter<DashboardItemSort>
{
    public PropertyFilter<int> DashboardFieldId { get; set; }
    public PropertyFilter<int> DashboardItemId { get; set; }
    public PropertyFilter<bool> IsTargetRelated { get; set; }

    public IEnumerable<Expression<Func<DashboardItemSort, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            // DashboardFieldId is tested against the sort's DashboardItemFieldId.
            bindings.Add(DashboardFieldId, x => x.DashboardItemFieldId);
            // The dashboard item is reached through the DashboardItemField navigation, because the
            // sort has no item id of its own.
            bindings.Add(DashboardItemId, x => x.DashboardItemField.DashboardItemId);
            bindings.Add(IsTargetRelated, x => x.IsTargetRelated);
        });
    }
}
