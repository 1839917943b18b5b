/*
 * Supplies query predicates for reference lines, matching a PropertyFilter against each line's
 * DashboardItemId through Bind.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;

namespace ZaldeTec.Repositories.Filters;

public sealed record ReferenceLineRepositoryFilter : IQueryFilter<ReferenceLine>
{
    /// <summary>
    /// Nullable, matching the reference line's nullable DashboardItemId.
    /// </summary>
    public PropertyFilter<int?> DashboardItemId { get; set; }

    public IEnumerable<System.Linq.Expressions.Expression<Func<ReferenceLine, bool>>> GetFilters()
    {
        return this.Bind(bindings => { bindings.Add(DashboardItemId, x => x.DashboardItemId); });
    }
}
