/*
 * Filters conditional display records by dashboard item: GetFilters uses Bind to pair the
 * DashboardItemId property filter with the entity's DashboardItemId column, producing the
 * predicate expressions the repository hands to ApplyFilter.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    using ZaldeTec.Core.Extensions;

    public sealed record ConditionalDisplayRepositoryFilter: IQueryFilter<Models.DataConfigsAdditional.ConditionDisplay.DashboardItemConditionalDisplay>
    {
        public PropertyFilter<int> DashboardItemId { get; set; }

        public IEnumerable<Expression<Func<Models.DataConfigsAdditional.ConditionDisplay.DashboardItemConditionalDisplay, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(DashboardItemId, x => x.DashboardItemId);
            });
        }
    }
}
