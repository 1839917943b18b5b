/*
 * Narrows DimensionFilterRelationship queries to relationships that touch any of a set of filter
 * ids.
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

public sealed record DimensionFilterRelationshipRepositoryFilter : IQueryFilter<DimensionFilterRelationship>
{
    public Option<List<int>> FilterId { get; set; }
    
    public IEnumerable<Expression<Func<DimensionFilterRelationship, bool>>> GetFilters() {
        return this.Bind<DimensionFilterRelationship>(bindings =>
        {
            // A predicate is added only when the option holds a list. A relationship matches if
            // its left or right filter id is in that list, so a list of 3 and 7 selects any row
            // with 3 or 7 on either side.
            if (FilterId.TryGetValue(out var FilterIdValue))
                bindings.AddPredicate(x => FilterIdValue.Contains(x.LeftFilterId) || FilterIdValue.Contains(x.RightFilterId));
        });
    }
}
