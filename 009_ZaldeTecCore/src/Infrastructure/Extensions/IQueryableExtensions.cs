/*
 * Builds LINQ expression trees from property names so an IQueryable can be searched and sorted by
 * names chosen at run time. Expression.Property throws when a named property does not exist on T.
 */
using System.Linq.Expressions;
using System.Reflection;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class IQueryableExtensions
{
    /// <summary>
    /// The search clause is built as x =&gt; x.P1.ToLower().Contains(term.ToLower()) |
    /// x.P2.ToLower().Contains(...). It is then joined with &amp;&amp; ownerIds.Contains(x.OwnerId)
    /// when ownership filtering applies.
    /// </summary>
    public static IQueryable<T> AddFilters<T>(this IQueryable<T> query, IEnumerable<string> properties, string searchTerm, IEnumerable<string> ownerIds = null)
    {
        var parameter = Expression.Parameter(typeof(T), "x");
        var containsMethod = typeof(string).GetMethod("Contains", [typeof(string)]);
        var toLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);

        Expression predicateBody = null;
        foreach (string property in properties)
        {
            var member = Expression.Property(parameter, property);
            object convertedSearchTerm = searchTerm;
            if (member.Type != typeof(string))
            {
                convertedSearchTerm = Convert.ChangeType(convertedSearchTerm, member.Type);
            }

            var toLowerMember = Expression.Call(member, toLowerMethod);
            var toLowerSearchTerm = Expression.Call(Expression.Constant(convertedSearchTerm), toLowerMethod);

            var containsSearchTerm = Expression.Call(toLowerMember, containsMethod, toLowerSearchTerm);
            // Expression.Or is the non-short-circuiting OR, so every property test is evaluated.
            predicateBody = predicateBody != null ? Expression.Or(predicateBody, containsSearchTerm) : containsSearchTerm;
        }

        // Ownership filtering applies only when T implements some closed IResource<> and ownerIds
        // is not null. It then needs a string property named OwnerId.
        var isAuthorized = typeof(T).GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IResource<>));
        if (ownerIds != null && isAuthorized)
        {
            // Picks the two-argument Enumerable.Contains(source, value), which leaves out the
            // overload that takes a comparer.
            var containsMethodGeneric = typeof(Enumerable)
                .GetMethods()
                .Where(x => x.Name == "Contains" && x.GetParameters().Length == 2)
                .Single()
                .MakeGenericMethod(typeof(string));

            var ownerIdsConstant = Expression.Constant(ownerIds, typeof(IEnumerable<string>));
            var ownerIdMember = Expression.Property(parameter, "OwnerId");
            var containsOwnerId = Expression.Call(containsMethodGeneric, ownerIdsConstant, ownerIdMember);

            predicateBody = predicateBody != null ? Expression.AndAlso(predicateBody, containsOwnerId) : containsOwnerId;
        }

        if (predicateBody == null)
        {
            // No properties and no ownership clause means the query is returned unfiltered.
            return query;
        }

        var lambda = Expression.Lambda<Func<T, bool>>(predicateBody, parameter);
        return query.Where(lambda);
    }

    /// <summary>
    /// Orders by each named property in sequence. The first name uses OrderBy and the rest use
    /// ThenBy; an empty list leaves the query unchanged.
    /// </summary>
    public static IQueryable<T> AddSorting<T>(this IQueryable<T> query, IEnumerable<string> properties)
    {
        var parameter = Expression.Parameter(typeof(T), "x");
        bool first = true;
        foreach (string property in properties)
        {
            // Keys are boxed to object so properties of any type fit one Func<T, object> selector.
            var keySelector = Expression.Lambda<Func<T, object>>(
                Expression.Convert(Expression.Property(parameter, property), typeof(object)),
                parameter);

            if (first)
            {
                query = query.OrderBy(keySelector);
                first = false;
            }
            else
            {
                // After the first OrderBy the query is an IOrderedQueryable, so this cast holds.
                query = (query as IOrderedQueryable<T>).ThenBy(keySelector);
            }
        }

        return query;
    }
}
