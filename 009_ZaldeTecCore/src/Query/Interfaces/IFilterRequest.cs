/*
 * Request exposing filters of a type that implements IQueryFilter over T.
 */
namespace ZaldeTec.Core.Query.Interfaces;

public interface IFilterRequest<T, TFilter>
    where TFilter : IQueryFilter<T>
{
    TFilter Filters { get; }
}
