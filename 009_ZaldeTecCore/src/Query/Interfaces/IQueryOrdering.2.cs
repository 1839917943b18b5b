/*
 * Ordering for entity type T, given as a sequence of PropertySort values.
 */
namespace ZaldeTec.Core.Query.Interfaces;

public interface IQueryOrdering<T> : IQueryOrdering
{
    IEnumerable<PropertySort<T>> GetOrdering();
}
