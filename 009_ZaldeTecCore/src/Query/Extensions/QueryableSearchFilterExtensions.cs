/*
 * Adds case-insensitive text search over chosen string properties. The search text is lowered and
 * matched with Contains against each property, which is also lowered, with null treated as empty.
 * The per-property tests are joined with Or into one Where predicate. When sorting is on, the
 * result is ordered descending by whether each property starts with the text, in property order,
 * so prefix matches come before other matches.
 */
using System.Linq.Expressions;
using AutoMapper.Execution;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Query.Extensions;

public static class QueryableSearchFilterExtensions
{
    /// <summary>
    /// Lets implementers list property selectors with T inferred from the filter, and returns the
    /// array as given.
    /// </summary>
    public static IEnumerable<Expression<Func<T, string>>> Props<T>(
        this IQuerySearchFilter<T> self, 
        params Expression<Func<T, string>>[] expressions)
    {
        return expressions;
    }


    public static IQueryable<T> ApplySearchFilter<T>(
        this IQueryable<T> query,
        IQuerySearchFilter<T>? filter,
        bool withSorting = true
        )
    {
        if(filter != null)
            return query.ApplySearchFilter(filter.SearchText, filter.GetSearchProperties(), withSorting);
        else
            return query;
    }

    public static IQueryable<T> ApplySearchFilter<T>(
        this IQueryable<T> query,
        string? searchText,
        params Expression<Func<T, string>>[] properties
        )
    {
        return query.ApplySearchFilter(searchText, properties, true);
    }

    // https://stackoverflow.com/a/14068904
    public static IQueryable<T> ApplySearchFilter<T>(
        this IQueryable<T> query,
        string? searchText,
        IEnumerable<Expression<Func<T, string>>> properties,
        bool withSorting = true
        )
    {
        // Null or empty text, or an empty property list, returns the query with neither filter nor
        // ordering.
        if (string.IsNullOrEmpty(searchText) || !properties.Any())
            return query;

        searchText = searchText.ToLower();
        query = query.Where(SearchFilterExpression(searchText, properties));
        
        if (withSorting)
        {
            var isFirst = true;
            foreach(var prop in properties)
            {
                if (isFirst)
                {
                    // Descending order on a bool key puts true first, so rows whose first property
                    // starts with the text lead. Later properties break ties in the order given.
                    query = query.OrderByDescending(SearchOrderExpression(prop, searchText));
                    isFirst = false;
                }
                else
                {
                    query = (query as IOrderedQueryable<T>)!.ThenByDescending(SearchOrderExpression(prop, searchText));
                }
            }
        }
        
        return query;
    }


    private static Expression<Func<string, bool>> ToLowerContainsExpression(string text)
    {
        text = text.ToLower();
        Expression<Func<string, bool>> x = x => (x != null ? x.ToLower() : "").Contains(text);
        return x;
    }
    private static Expression<Func<string, bool>> ToLowerStartsWithExpression(string text)
    {
        text = text.ToLower();
        Expression<Func<string, bool>> x = x => (x != null ? x.ToLower() : "").StartsWith(text);
        return x;
    }

    private static Expression<Func<T, bool>> SearchFilterExpression<T>(
        string searchText,
        IEnumerable<Expression<Func<T, string?>>> properties
        )
    {
        // One shared parameter replaces each selector's own parameter, so every property body
        // refers to the same row inside the combined lambda.
        var param = Expression.Parameter(typeof(T), "obj");
        var textFilter = ToLowerContainsExpression(searchText);

        // https://stackoverflow.com/a/3247073
        return Expression.Lambda<Func<T, bool>>(
            properties
                .Select(p => ExpressionBuilder.Replace(p.Body, p.Parameters.Single(), param)) //replace body parameters   
                .Select(prop => ExpressionBuilder.Replace(textFilter.Body, textFilter.Parameters.Single(), prop)) //Combine together
                .Aggregate(Expression.Or), param);
    }

    private static Expression<Func<T, bool>> SearchOrderExpression<T>(
        Expression<Func<T, string?>> property,
        string searchText)
    {
        var textFilter = ToLowerStartsWithExpression(searchText);
        // Reuses the selector's own parameter, since only that one body goes into the lambda.
        return Expression.Lambda<Func<T, bool>>(
            ExpressionBuilder.Replace(
                textFilter.Body, textFilter.Parameters.Single(), property.Body
            ),
            property.Parameters.Single());
    }


}
