/*
 * One interface gives a single relevance filter expression for T; the request form adds a
 * covariant context value of type TContext.
 */
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Interfaces
{
    public interface IRelevantQueryFilter<T>
    {
        Expression<Func<T, bool>> GetRelevantFilter();
    }

    public interface IRelevantQueryRequest<T, out TContext> : IRelevantQueryFilter<T>
    {
        TContext RelevantQueryContext { get; }
    }
}
