/*
 * Builds predicates that select conditional formats by dashboard item, with Bind turning each set
 * PropertyFilter into an expression over the matching entity property.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;

namespace ZaldeTec.Repositories.Filters;

public sealed record DashboardItemConditionalFormatRepositoryFilter
    : IQueryFilter<DashboardItemConditionalFormat>
{
    public PropertyFilter<int> DashboardItemId { get; set; }

    public IEnumerable<System.Linq.Expressions.Expression<Func<DashboardItemConditionalFormat, bool>>>
        GetFilters()
    {
        return this.Bind(bindings =>
        {
            // DashboardItemId is compared against the entity's DashboardItemId column.
            bindings.Add(DashboardItemId, x => x.DashboardItemId);
        });
    }
}
