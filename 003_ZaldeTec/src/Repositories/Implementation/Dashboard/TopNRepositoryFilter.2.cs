/*
 * Holds optional conditions for querying DashboardItemTopN rows. One filter is bound to the item
 * field id and another to the dashboard item id reached through the field's navigation, and
 * GetFilters returns the bound predicates.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.DataConfigsAdditional;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class TopNRepositoryFilter : IQueryFilter<DashboardItemTopN>
{
    public PropertyFilter<int> DashboardItemFieldId { get; set; }
    public PropertyFilter<int> DashboardItemId { get; set; }

    public IEnumerable<Expression<Func<DashboardItemTopN, bool>>> GetFilters()
    {
        return QueryFilterExtension.Bind<DashboardItemTopN>(this, bindings =>
        {
            bindings.Add(DashboardItemFieldId, x => x.DashboardItemFieldId);
            bindings.Add(DashboardItemId, x => x.DashboardItemField.DashboardItemId);
        });
    }
}
