/*
 * Filters a query by search text across the string properties a filter lists, and can rank the
 * matches. The lowercased text is turned into a per-value predicate: substring containment, or an
 * anchored regex when it holds '*' or '?'. That predicate is applied to each property and the
 * results are combined with OR. With sorting on, rows are then ordered by whether each property
 * starts with the text, in the order the properties were listed.
 */
using AutoMapper.Execution;
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace ZaldeTec.Core.Extensions;

public static class QueryableSearchFilterExtensions
{
    /// <summary>
    /// Returns the array unchanged. It lets filter implementations list selectors with type
    /// inference from the filter's T.
    /// </summary>
    public static IEnumerable<Expression<Func<T, string?>>> Props<T>(
        this IQuerySearchFilter<T> self,
        params Expression<Func<T, string?>>[] expressions)
    {
        return expressions;
    }

    public static IQueryable<T> ApplySearchFilter<T>(this IQueryable<T> query, IQuerySearchFilter<T>? filter,
        bool withSorting = true)
    {
        return filter != null
            ? query.ApplySearchFilter(filter.SearchText, filter.GetSearchProperties(), withSorting)
            : query;
    }

    //Поиск по полям сущности с приоритетом сортировки
    private static IQueryable<T> ApplySearchFilter<T>(this IQueryable<T> query, string? searchText,
        IEnumerable<Expression<Func<T, string?>>> properties,
        bool withSorting = true)
    {
        // The properties are materialised once, because they are enumerated by Any, by
        // SearchFilterExpression and by the sorting loop.
        properties = properties.ToArray();

        // Empty text or no properties leaves the query unfiltered and unsorted.
        if (string.IsNullOrEmpty(searchText) || !properties.Any()) return query;

        searchText = searchText.ToLower();

        //Фильтрация
        query = query.Where(SearchFilterExpression(searchText, properties));

        //Добавить сортировку
        if (withSorting)
        {
            var first = true;
            foreach (var property in properties)
                if (first)
                {
                    // The first property is the main ranking key. Rows whose first property starts
                    // with the text come first, and later properties only break ties.
                    query = query.OrderByDescending(SearchOrderExpression(property, searchText));
                    first = false;
                }
                else
                {
                    query = ((IOrderedQueryable<T>)query).ThenByDescending(SearchOrderExpression(property,
                        searchText));
                }
        }

        return query;
    }

    private static Expression<Func<string?, bool>> GetSearchExpression(string?  text)
    {
        // '*' matches any run of characters and '?' matches one character. The whole value must
        // match, so "ab*" matches "abc" but not "xabc".
        if (text.Contains('*') || text.Contains('?')) return ToLowerSpecialCharactersContainsExpression(text);
        return ToLowerContainsExpression(text);
    }

    private static Expression<Func<string?, bool>> ToLowerContainsExpression(string?  text)
    {
        text = text.ToLower();
        // A null value becomes "", so it matches only text that "" contains.
        return x => (x != null ? x.ToLower() : "" ).Contains(text);
    }

    private static Expression<Func<string?, bool>> ToLowerSpecialCharactersContainsExpression(string?  text)
    {
        text = text.ToLower();
        // Escaping first makes every other regex character literal. Only the escaped '*' and '?'
        // are turned back into wildcards.
        var pattern = Regex.Escape(text)
            .Replace("\\*", ".*")
            .Replace("\\?", ".");
        return x => x != null && Regex.IsMatch(x.ToLower(), $"^{pattern}$");
    }

    private static Expression<Func<string?, bool>> ToLowerStartsWithExpression(string?  text)
    {
        text = text.ToLower();
        return x => (x != null ? x.ToLower() : "" ).StartsWith(text);
    }

    private static Expression<Func<T, bool>> SearchFilterExpression<T>(string searchText,
        IEnumerable<Expression<Func<T, string?>>> properties)
    {
        //Параметр, передаваемый в лямбду
        var param = Expression.Parameter(typeof(T), "obj");

        //Может быть * или ?, обработается в другом выражении
        var predicate = GetSearchExpression(searchText);

        // Each property body is rebased onto one shared parameter and inserted into the predicate,
        // and the results are joined with OrElse. Example: Name and Code with "ab" gives obj =>
        // Name contains "ab" || Code contains "ab". Aggregate needs at least one property, which
        // the caller's Any check guarantees.
        return Expression.Lambda<Func<T, bool>>(properties
            .Select(p => p.Body.Replace(p.Parameters.Single(), param))
            .Select(prop => predicate.Body.Replace(predicate.Parameters.Single(), prop))
            .Aggregate(Expression.OrElse), param);
    }

    private static Expression<Func<T, bool>> SearchOrderExpression<T>(Expression<Func<T, string?>> property,
        string? searchText)
    {
        var startsWith = ToLowerStartsWithExpression(searchText);
        // The prefix test uses the raw text, so wildcard characters are compared literally here.
        return Expression.Lambda<Func<T, bool>>(
            startsWith.Body.Replace(startsWith.Parameters.Single(), property.Body),
            property.Parameters.Single());
    }
}
