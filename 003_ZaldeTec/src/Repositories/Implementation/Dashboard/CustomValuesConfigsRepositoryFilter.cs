/*
 * Holds optional per-column conditions on CustomValuesConfig rows, and the repository's
 * ApplyFilter uses them to narrow a query. GetFilters builds the predicate expressions that do
 * this.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.DataConfigsAdditional;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed record CustomValuesConfigsRepositoryFilter : IQueryFilter<CustomValuesConfig>
{
    public PropertyFilter<int> DashboardItemId { get; set; }
    
    public PropertyFilter<int?> ExpressionId { get; set; }
    
    public PropertyFilter<ZaldeTec.Core.Enums.DataConfigsAdditional.CustomValuesConfigType?> Type { get; set; }
    
    public IEnumerable<Expression<Func<CustomValuesConfig, bool>>> GetFilters()
    {
        // Each binding pairs a filter property with the entity column it tests. For example,
        // DashboardItemId is tested against x.DashboardItemId.
        return this.Bind<CustomValuesConfig>(bindings =>
        {
            bindings.Add(DashboardItemId, x => x.DashboardItemId);
            bindings.Add(ExpressionId, x => x.ExpressionId);
            bindings.Add(Type, x => x.Type);
        });
    }
}
