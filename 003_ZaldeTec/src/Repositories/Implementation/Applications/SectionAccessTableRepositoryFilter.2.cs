/*
 * Filters section access tables by application id: GetFilters gives Bind a callback that pairs the
 * ApplicationId property filter with each entity's ApplicationId and returns the predicate
 * expressions.
 */
using ZaldeTec.Core.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.SectionAccess;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Applications;

public sealed record SectionAccessTableRepositoryFilter : IQueryFilter<SectionAccessTable>
{
    public PropertyFilter<int> ApplicationId { get; init; }

    public IEnumerable<Expression<Func<SectionAccessTable, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(this.ApplicationId, static x => x.ApplicationId);
        });
    }
}
