/*
 * Request exposing its filter object of type TFilter, bound to entity type T.
 */
namespace ZaldeTec.Core.Query.Interfaces
{
    public interface IFilterRequest<T, TFilter>
        where TFilter : IQueryFilter<T>
    {
        TFilter Filters { get; }
    }
}
