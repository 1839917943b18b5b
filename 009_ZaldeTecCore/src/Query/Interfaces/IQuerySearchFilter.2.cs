/*
 * Full-text search support. The non-generic interface carries only the search text; the generic
 * one also lists the string properties of T to search, as expression trees a query provider can
 * translate.
 */
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Interfaces
{
    public interface IQuerySearchFilter
    {
        /// <summary>
        /// Полнотекстовый поиск
        /// </summary>
        string SearchText { get; }
    }

    public interface IQuerySearchFilter<T> : IQuerySearchFilter
    {
        IEnumerable<Expression<Func<T, string>>> GetSearchProperties();
    }
}
