/*
 * Supplies one boolean expression tree over T as a relevance filter.
 */
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Interfaces;

public interface IRelevantQueryFilter<T>
{
    Expression<Func<T, bool>> GetRelevantFilter();
}
