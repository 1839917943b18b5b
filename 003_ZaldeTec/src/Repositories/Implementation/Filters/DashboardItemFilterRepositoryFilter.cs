/*
 * Describes which DashboardItemFilter rows a query should return. Its two integer criteria are
 * turned into predicate expressions through the Bind helper for the repository's ApplyFilter call.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Models.DataConfigsAdditional.Filters;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed record DashboardItemFilterRepositoryFilter : IQueryFilter<DashboardItemFilter>
{
    public PropertyFilter<int> DashboardItemId { get; set; }
    public PropertyFilter<int> DataSetFieldId { get; set; }
    
    
    public IEnumerable<Expression<Func<DashboardItemFilter, bool>>> GetFilters() {
        return this.Bind<DashboardItemFilter>(bindings =>
        {
            bindings.Add(DashboardItemId,           x => x.DashboardItemId);
            // Reaches through the Filter navigation to match the field id of the linked filter.
            bindings.Add(DataSetFieldId,            x => x.Filter.DataSetFieldId);
        });
    }
}
