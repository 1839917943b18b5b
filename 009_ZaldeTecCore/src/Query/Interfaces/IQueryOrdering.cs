/*
 * Typed ordering that yields a sequence of PropertySort entries over T.
 */
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Interfaces;

public interface IQueryOrdering<T> : IQueryOrdering
{
    IEnumerable<PropertySort<T>> GetOrdering();
}
