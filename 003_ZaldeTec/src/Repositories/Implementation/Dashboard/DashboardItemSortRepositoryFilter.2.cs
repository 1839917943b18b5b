/*
 * Describes optional conditions for querying dashboard item sorts. Each property filter is bound
 * to an entity member: the item field id, the owning dashboard item reached through the field, and
 * the target-related flag. GetFilters returns what the binding produces.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.DataConfigsAdditional;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed record DashboardItemSortRepositoryFilter : IQueryFilter<DashboardItemSort>
{
    public PropertyFilter<int> DashboardFieldId { get; set; }
    public PropertyFilter<int> DashboardItemId { get; set; }
    public PropertyFilter<bool> IsTargetRelated { get; set; }

    public IEnumerable<Expression<Func<DashboardItemSort, bool>>> GetFilters()
    {
        return QueryFilterExtension.Bind<DashboardItemSort>(this, bindings =>
        {
            bindings.Add(DashboardFieldId, x => x.DashboardItemFieldId);
            bindings.Add(DashboardItemId, x => x.DashboardItemField.DashboardItemId);
            bindings.Add(IsTargetRelated, x => x.IsTargetRelated);
        });
    }
}
