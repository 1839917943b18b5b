/*
 * Builds predicates over a queryable set of strings from one StringFilter split by a separator. If
 * the Contains value, trimmed, equals the trimmed separator, the collection only needs more than
 * one element.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Filters;
public sealed record class StringCollectionFilter : IQueryFilter<IQueryable<string>>
{
    private readonly bool _isSeparatorOnlyFilter;
    public IEnumerable<StringFilter> Filters { get; set; }
    public StringCollectionFilter(StringFilter stringFilter, string separator)
    {
        _isSeparatorOnlyFilter = stringFilter.Contains.HasValue && stringFilter.Contains.GetValue().Trim() == separator.Trim();
        Filters = stringFilter.ToStringFilterCollection(separator);
    }
    public IEnumerable<Expression<Func<IQueryable<string>, bool>>> GetFilters()
    {
        if (_isSeparatorOnlyFilter)
        {
            yield return x => x.Count() > 1;
            yield break;
        }
        // Each split filter's own expressions are joined inside Any, so a single element must
        // satisfy all of them.
        yield return Filters.Select(stringFilter => (Expression<Func<IQueryable<string>, bool>>)(x
            => x.Any(stringFilter.GetFilters().AndAll())))
            .AndAll();
    }
}
