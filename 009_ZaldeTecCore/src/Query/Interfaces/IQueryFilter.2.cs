/*
 * Filters as expression trees, which a LINQ query provider can translate rather than run as
 * delegates.
 */
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Interfaces;

public interface IQueryFilter<T> : IQueryFilter
{
    IEnumerable<Expression<Func<T, bool>>> GetFilters();
}
