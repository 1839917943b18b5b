/*
 * Search text, plus a typed variant that lists string-returning property expressions of T to
 * search.
 */
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Interfaces;

public interface IQuerySearchFilter
{
    string SearchText { get; }
}

public interface IQuerySearchFilter<T> : IQuerySearchFilter
{
    IEnumerable<Expression<Func<T, string>>> GetSearchProperties();
}
