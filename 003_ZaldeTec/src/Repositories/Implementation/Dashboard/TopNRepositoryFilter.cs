/*
 * Builds query predicates for dashboard item top-N settings. It filters either by their own field
 * id or by the dashboard item id of that field.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class TopNRepositoryFilter : IQueryFilter<DashboardItemTopN>
{
    public PropertyFilter<int> DashboardItemFieldId { get; set; }
    public PropertyFilter<int> DashboardItemId { get; set; }
    public IEnumerable<Expression<Func<DashboardItemTopN, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(DashboardItemFieldId, x => x.DashboardItemFieldId);
            // The item id comes through the DashboardItemField navigation.
            bindings.Add(DashboardItemId, x => x.DashboardItemField.DashboardItemId);

        });
    }
}
