namespace ZaldeTec.Core.Query.Interfaces;

/// <summary>
/// A page request with search text, a typed filter, a typed ordering and the context of the
/// relevance filter.
/// </summary>
public interface IRelevantFullRequest<T, TFilter, TOrdering, out TContext>
    : IFullRequest<T, TFilter, TOrdering>, IRelevantQueryRequest<T, TContext>
    where TFilter : IQueryFilter<T>
    where TOrdering : IQueryOrdering<T>
{
}
