/*
 * Describes which ApplicationFilter rows a query should return. Its two integer criteria are
 * turned into predicate expressions through the Bind helper, so a repository can apply them to its
 * query.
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

public sealed record ApplicationFilterRepositoryFilter : IQueryFilter<ApplicationFilter>
{
    public PropertyFilter<int> ApplicationId { get; set; }
    public PropertyFilter<int> DataSetFieldId { get; set; }
    
    
    public IEnumerable<Expression<Func<ApplicationFilter, bool>>> GetFilters() {
        return this.Bind<ApplicationFilter>(bindings =>
        {
            bindings.Add(ApplicationId,             x => x.ApplicationId);
            // Matches against the linked Filter's field id rather than a column on
            // ApplicationFilter itself.
            bindings.Add(DataSetFieldId,            x => x.Filter.DataSetFieldId);
        });
    }
}
