/*
 * Holds a search string together with the string-valued property selectors to search, and returns
 * those selectors unchanged from GetSearchProperties.
 */
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Filters;
public record struct SearchTextStruct<T>(string SearchText, params Expression<Func<T, string>>[] Properties) : IQuerySearchFilter<T>
{
    public string SearchText { get; set; } = SearchText;
    public Expression<Func<T, string>>[] Properties { get; set; } = Properties;

    public IEnumerable<Expression<Func<T, string>>> GetSearchProperties() => Properties;
}
