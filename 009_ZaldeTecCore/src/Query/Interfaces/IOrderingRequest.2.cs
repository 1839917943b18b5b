/*
 * Request exposing an array of orderings for entity type T.
 */
namespace ZaldeTec.Core.Query.Interfaces
{
    public interface IOrderingRequest<T, TOrdering>
        where TOrdering : IQueryOrdering<T>
    {
        TOrdering[] Sort { get; }
    }
}
