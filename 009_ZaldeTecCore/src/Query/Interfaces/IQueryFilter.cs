/*
 * Typed filter that yields boolean expression trees over T.
 */
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Interfaces;

public interface IQueryFilter<T> : IQueryFilter
{
    IEnumerable<Expression<Func<T, bool>>> GetFilters();
}
