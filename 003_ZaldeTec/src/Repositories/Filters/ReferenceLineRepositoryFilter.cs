/*
 * Builds query predicates over ReferenceLine entities through QueryFilterExtension.Bind, using one
 * binding on the dashboard item id.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;

namespace ZaldeTec.Repositories.Filters;

public sealed record ReferenceLineRepositoryFilter : IQueryFilter<ReferenceLine>
{
    /// <summary>
    /// Nullable, matching the int? type argument used when this filter is bound to the entity's
    /// DashboardItemId.
    /// </summary>
    public PropertyFilter<int?> DashboardItemId { get; set; }

    public IEnumerable<Expression<Func<ReferenceLine, bool>>> GetFilters()
    {
        return QueryFilterExtension.Bind(this, bindings =>
        {
            bindings.Add<int?>(DashboardItemId, x => x.DashboardItemId);
        });
    }
}
