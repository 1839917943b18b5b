/*
 * Builds LINQ expression predicates over a collection-valued property from optional criteria.
 * GetFilters lazily yields one expression per option holding a value; options without one add
 * nothing.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Query.Filters;

public record CollectionFilter<TElement> : IQueryFilter<IEnumerable<TElement>>
{
    public Option<TElement> Contains { get; init; }

    public Option<IEnumerable<TElement>> ContainsAny { get; init; }
    
    public Option<IEnumerable<TElement>> ContainsAll { get; init; }
    
    public Option<IEnumerable<TElement>> NotContainsAny { get; init; }

    public Option<IEnumerable<TElement>> Equal { get; init; }
    
    public Option<IEnumerable<TElement>> NotEqual { get; init; }
    
    public Option<bool> IsNullOrEmpty { get; init; }

    public virtual IEnumerable<Expression<Func<IEnumerable<TElement>, bool>>> GetFilters()
    {
        if (Contains.TryGetValue(out var value))
            yield return collection => collection.Contains(value);
        
        if (ContainsAny.TryGetValue(out var containsAnyFilterValues))
            yield return collection => collection.Any(e => containsAnyFilterValues.Contains(e));
        
        if (NotContainsAny.TryGetValue(out var notContainsAnyFilterValues))
            yield return collection => !collection.Any(e => notContainsAnyFilterValues.Contains(e));
        
        if (ContainsAll.TryGetValue(out var containsAllFilterValues))
            yield return collection => containsAllFilterValues.All(val => collection.Contains(val));

        if (Equal.TryGetValue(out var equalFilterValues))
            yield return collection => 
                equalFilterValues.Distinct().Count() == collection.Distinct().Count() && 
                equalFilterValues.All(val => collection.Contains(val));
        
        if (NotEqual.TryGetValue(out var notEqualFilterValues))
            yield return collection => 
                notEqualFilterValues.Distinct().Count() != collection.Distinct().Count() || 
                notEqualFilterValues.Any(val => !collection.Contains(val));

        if (IsNullOrEmpty.TryGetValue(out var isNullOrEmpty))
            yield return isNullOrEmpty 
                ? collection => !collection.Any() 
                : collection => collection.Any();
    }
}
