namespace ZaldeTec.Core.Query.Interfaces;

/// <summary>
/// A page request with search text and the properties it searches.
/// </summary>
public interface IFullRequest<T> : IQueryPaging, IQuerySearchFilter<T>
{
}

/// <summary>
/// A page request with search text, a typed filter and a typed ordering.
/// </summary>
public interface IFullRequest<T, TFilter, TOrdering> : IFullRequest<T>, IFilterRequest<T, TFilter>, IOrderingRequest<T, TOrdering>
    where TFilter : IQueryFilter<T>
    where TOrdering : IQueryOrdering<T>
{
}
