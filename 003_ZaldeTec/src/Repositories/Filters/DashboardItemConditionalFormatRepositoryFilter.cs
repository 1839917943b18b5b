/*
 * Builds query predicates over DashboardItemConditionalFormat entities by passing each property
 * filter, together with its entity selector, to QueryFilterExtension.Bind.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

namespace ZaldeTec.Repositories.Filters;

public sealed record DashboardItemConditionalFormatRepositoryFilter : IQueryFilter<DashboardItemConditionalFormat>
{
    /// <summary>
    /// Id of a dashboard item
    /// </summary>
    public PropertyFilter<int> DashboardItemId { get; set; }

    public IEnumerable<Expression<Func<DashboardItemConditionalFormat, bool>>> GetFilters()
    {
        return QueryFilterExtension.Bind(this, bindings =>
        {
            // Pairs the DashboardItemId filter with the entity's DashboardItemId. This is the only
            // binding, so it is the only criterion this filter can contribute.
            bindings.Add<int>(DashboardItemId, x => x.DashboardItemId);
        });
    }
}
