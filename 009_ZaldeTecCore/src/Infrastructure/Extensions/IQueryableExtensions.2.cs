/*
 * Builds LINQ expression trees at run time from property names. One method creates a
 * case-insensitive "contains" search across several properties, optionally widened by an owner-id
 * match; the other creates a multi-key ascending sort. Properties are resolved by name with
 * Expression.Property, so a name the type lacks throws while the tree is being built, before the
 * query runs.
 */
namespace ZaldeTec.Core.Infrastructure.Extensions;

using System.Linq.Expressions;
using System.Reflection;

using ZaldeTec.Core.Interfaces.Models;

public static class IQueryableExtensions
{
    /// <summary>
    /// The resulting predicate has the form x.P1.ToLower().Contains(term.ToLower()) Or x.P2..., one
    /// test per listed property, so a row matches when any listed property contains the term.
    /// </summary>
    public static IQueryable<T> AddFilters<T>(
        this IQueryable<T> query,
        IEnumerable<string> properties,
        string searchTerm,
        IEnumerable<string>? ownerIds = null)
    {
        ParameterExpression parameter = Expression.Parameter(typeof(T), "x");
        // Reflection selects the single-string Contains(string) overload and the parameterless
        // ToLower().
        MethodInfo? containsMethod = typeof(string).GetMethod(
            nameof(string.Contains),
            [typeof(string)]);
        MethodInfo? toLower = typeof(string).GetMethod(nameof(string.ToLower), []);
        Expression? containsExpression = null;

        foreach (string propertyName in properties)
        {
            MemberExpression member = Expression.Property(parameter, propertyName);
            object searchTermToExpression = searchTerm;

            // For a property that is not a string, the search term is first converted to the
            // property's type with Convert.ChangeType, which throws when the text does not parse,
            // for example "abc" for an int.
            if (member.Type != typeof(string))
            {
                searchTermToExpression = Convert.ChangeType(searchTermToExpression, member.Type);
            }

            MethodCallExpression memberToLower = Expression.Call(member, toLower);
            MethodCallExpression constantToLower =
                Expression.Call(Expression.Constant(searchTermToExpression), toLower);
            MethodCallExpression containsExpressionForProperty =
                Expression.Call(memberToLower, containsMethod, constantToLower);

            // The first property's test starts the chain, and each later test is joined to it with
            // Expression.Or.
            containsExpression = containsExpression == null
                ? containsExpressionForProperty
                : Expression.Or(containsExpression, containsExpressionForProperty);
        }

        // The owner test is added only when ownerIds is given and the type implements some
        // IResource<>. In that case the type must also expose an OwnerId property.
        bool isResource = typeof(T).GetInterfaces().Any(x =>
            x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IResource<>));
        if (ownerIds != null && isResource)
        {
            // Finds the two-parameter Enumerable.Contains overload and closes it over string,
            // which produces ownerIds.Contains(x.OwnerId).
            MethodInfo containsMethodIEnumerable = typeof(Enumerable)
                .GetMethods()
                .Where(x => x.Name == nameof(Enumerable.Contains))
                .Single(x => x.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(string));
            ConstantExpression ownerIdsConstantExpression =
                Expression.Constant(ownerIds, typeof(IEnumerable<string>));
            MemberExpression ownerMemberExpression = Expression.Property(
                parameter,
                "OwnerId");
            MethodCallExpression ownerIdsContainsExpression = Expression.Call(
                containsMethodIEnumerable,
                ownerIdsConstantExpression,
                ownerMemberExpression);

            // The owner test is combined with Or, not And, so a row owned by a listed owner
            // matches even when it lacks the search term.
            containsExpression = Expression.Or(containsExpression, ownerIdsContainsExpression);
        }

        Expression<Func<T, bool>> lambda = Expression.Lambda<Func<T, bool>>(
            containsExpression,
            parameter);

        return query.Where(lambda);
    }

    /// <summary>
    /// Sorts ascending by each named property in turn, using OrderBy for the first and ThenBy for
    /// each later one. An empty list returns the query unordered.
    /// </summary>
    public static IQueryable<T> AddSorting<T>(
        this IQueryable<T> query,
        IEnumerable<string> properties)
    {
        ParameterExpression parameter = Expression.Parameter(typeof(T), "x");

        bool first = true;
        foreach (string propertyName in properties)
        {
            Expression propertyExpression = Expression.Property(parameter, propertyName);
            // Converting to object lets one Func<T, object> lambda type serve properties of any
            // type.
            Expression convertedExpression = Expression.Convert(propertyExpression, typeof(object));

            Expression<Func<T, object>> sortingExpression = Expression.Lambda<Func<T, object>>(
                convertedExpression,
                parameter);

            if (first)
            {
                query = query.OrderBy(sortingExpression);
                first = false;
            }
            else
            {
                // Every pass after the first receives a query produced by OrderBy, so the cast to
                // IOrderedQueryable holds.
                query = (query as IOrderedQueryable<T>)!.ThenBy(sortingExpression);
            }
        }

        return query;
    }
}
