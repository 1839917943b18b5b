/*
 * Relevant filter plus a context value of covariant type TContext.
 */
namespace ZaldeTec.Core.Query.Interfaces;

public interface IRelevantQueryRequest<T, out TContext> : IRelevantQueryFilter<T>  
{
    TContext RelevantQueryContext { get; }
}
