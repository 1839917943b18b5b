/*
 * Applies a case-insensitive text search over several string properties of a query and optionally
 * ranks the matches. The filter supplies the text and property selectors; each selector is
 * rewritten onto one shared parameter, tested with a contains or wildcard predicate, and the tests
 * are joined with OR. When sorting is on, rows whose property starts with the text are moved
 * forward, property by property in the order given.
 */
using AutoMapper.Execution;
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace ZaldeTec.Core.Extensions;

public static class QueryableSearchFilterExtensions
{
    /// <summary>
    /// Returns the given selectors unchanged, giving filter implementations a compact way to list
    /// their searchable properties.
    /// </summary>
    public static IEnumerable<Expression<Func<T, string>>> Props<T>(this IQuerySearchFilter<T> self, params Expression<Func<T, string>>[] expressions)
    {
        return expressions;
    }

    public static IQueryable<T> ApplySearchFilter<T>(this IQueryable<T> query, IQuerySearchFilter<T>? filter, bool withSorting = true)
    {
        if (filter != null)
            return query.ApplySearchFilter(filter.SearchText, filter.GetSearchProperties(), withSorting);

        return query;
    }


    private static IQueryable<T> ApplySearchFilter<T>(this IQueryable<T> query, string? searchText, IEnumerable<Expression<Func<T, string>>> properties, bool withSorting = true)
    {
        // Materialised once because the selectors are enumerated again by the Any check, the
        // filter and the sort loop.
        properties = properties.ToArray();

        // Empty text or no properties returns the query untouched, with no filter and no sort.
        if (string.IsNullOrEmpty(searchText) || !properties.Any())
            return query;

        searchText = searchText.ToLower();
        query = query.Where(SearchFilterExpression<T>(searchText, properties));

        if (withSorting)
        {
            var first = true;
            foreach (var p in properties)
            {
                // The first property starts the ordering and later ones extend it, so the earlier
                // property has higher ranking priority.
                if (first is true)
                {
                    // Descending on a boolean puts true first, so rows whose property starts with
                    // the text come before rows that only contain it.
                    query = query.OrderByDescending(SearchOrderExpression(p, searchText));
                    first = false;

                }
                else
                {
                    query = (query as IOrderedQueryable<T>).ThenByDescending(SearchOrderExpression(p, searchText));
                }
            }
        }

        return query;
    }

    private static Expression<Func<string, bool>> GetSearchExpression(string text)
    {
        // A '*' or '?' anywhere switches to whole-value wildcard matching; otherwise the text may
        // appear anywhere in the value.
        return (text.Contains('*') || text.Contains('?'))
            ? ToLowerSpecialCharactersContainsExpression(text)
            : ToLowerContainsExpression(text);
    }

    private static Expression<Func<string?, bool>> ToLowerContainsExpression(string text)
    {
        text = text.ToLower();
        // Null values become an empty string, which never contains the text because empty text was
        // rejected earlier.
        return x => (x != null ? x.ToLower() : "").Contains(text);
    }

    private static Expression<Func<string?, bool>> ToLowerSpecialCharactersContainsExpression(string text)
    {
        text = text.ToLower();
        // Escaping turns literal characters safe and wildcards into \* and \?, which are then
        // swapped back, so "ab*" becomes pattern "ab.*" and matches as ^ab.*$.
        var pattern = Regex.Escape(text).Replace("\\*", ".*").Replace("\\?", ".");
        return x => x != null && Regex.IsMatch(x.ToLower(), $"^{pattern}$");
    }

    private static Expression<Func<string?, bool>> ToLowerStartsWithExpression(string text)
    {
        text = text.ToLower();
        return x => (x != null ? x.ToLower() : "").StartsWith(text);
    }

    private static Expression<Func<T, bool>> SearchFilterExpression<T>(string searchText, IEnumerable<Expression<Func<T, string?>>> properties)
    {
        // All property selectors are rebound to this single parameter so their bodies can be
        // joined into one lambda.
        var param = Expression.Parameter(typeof(T), "obj");
        var predicate = GetSearchExpression(searchText);

        return Expression.Lambda<Func<T, bool>>(
            properties
                .Select(p => p.Body.Replace(p.Parameters.Single(), param))
                .Select(prop => predicate.Body.Replace(predicate.Parameters.Single(), prop))
                .Aggregate((a, b) => Expression.OrElse(a, b)),
            param);
    }

    private static Expression<Func<T, bool>> SearchOrderExpression<T>(Expression<Func<T, string>> property, string searchText)
    {
        var startsWithExpression = ToLowerStartsWithExpression(searchText);

        // The starts-with test is placed on the property body and reuses the property's own
        // parameter, so no rebinding is needed here.
        return Expression.Lambda<Func<T, bool>>(startsWithExpression.Body.Replace(startsWithExpression.Parameters.Single(), property.Body), property.Parameters.Single());
    }
}
