/*
 * Builds the query filter for dashboard item conditional displays: GetFilters gives Bind the
 * DashboardItemId property filter, paired with the entity's DashboardItemId column.
 */
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed record ConditionalDisplayRepositoryFilter : IQueryFilter<DashboardItemConditionalDisplay>
{
    public PropertyFilter<int> DashboardItemId { get; set; }

    public IEnumerable<Expression<Func<DashboardItemConditionalDisplay, bool>>> GetFilters()
        => this.Bind(bindings =>
        {
            bindings.Add(DashboardItemId, x => x.DashboardItemId);
        });
}
