/*
 * Builds LINQ expression trees at runtime, so an IQueryable can be searched by substring over
 * named properties and ordered by a list of property names. AddFilters makes one "lowered property
 * contains lowered term" test per property and joins the tests with Or. For types that implement
 * IResource<,,>, and when owner ids are given, it also ORs in a test that OwnerId is in that list.
 * AddSorting chains one OrderBy and then ThenBy calls. The result stays an expression tree, not a
 * compiled delegate.
 */
using ZaldeTec.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ZaldeTec.Helpers
{
    public static class IQueryableExtensions
    {
        /// <summary>
        /// Each entry in properties is passed to Expression.Property on T, so it must be a single
        /// member name of T, not a dotted path; an unknown name makes Expression.Property throw
        /// ArgumentException. For example, ["Name","Code"] with "Ab" builds x =&gt;
        /// x.Name.ToLower().Contains("Ab".ToLower()) Or x.Code.ToLower().Contains("Ab".ToLower()).
        /// </summary>
        public static IQueryable<T> AddFilters<T>(this IQueryable<T> query,
                IEnumerable<string> properties, string searchTerm, IEnumerable<string> ownerIds = null)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            // These reflection lookups pick the Contains(string) overload and the parameterless
            // ToLower overload; the same MethodInfo objects are reused for every property.
            var methodContains = typeof(string).GetMethod("Contains", new[] { typeof(string) });
            var methodToLower = typeof(string).GetMethod("ToLower", Array.Empty<Type>());

            // The accumulator starts null: the first test becomes it, and each later test is
            // joined to it with Or.
            Expression nestedPropertyExpression = null!;

            foreach (var propPath in properties)
            {
                var property = Expression.Property(parameter, propPath);
                object searchValue = searchTerm;
                // For a non-string property, the term is converted to the property's type first,
                // so "42" becomes 42 for an int property; text that cannot be converted makes
                // Convert.ChangeType throw.
                if (property.Type != typeof(string))
                {
                    searchValue = Convert.ChangeType(searchValue, property.Type);
                }
                var propToLower = Expression.Call(property, methodToLower);

                var value = Expression.Constant(searchValue);
                // ToLower is applied to both sides, which makes the Contains match ignore case.
                var valueToLower = Expression.Call(value, methodToLower);

                var containsExpression = Expression.Call(propToLower, methodContains, valueToLower);

                nestedPropertyExpression = nestedPropertyExpression != null
                    ? Expression.Or(nestedPropertyExpression, containsExpression)
                    : containsExpression;
            }

            // This is true when T implements any closed form of the three-parameter generic
            // IResource interface.
            bool isResource = typeof(T).GetInterfaces().Any(x =>
                x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IResource<,,>)
            );

            // The owner test is joined with Or, so a row whose OwnerId is in ownerIds matches even
            // if no property contains the search term.
            if (ownerIds != null && isResource)
            {
                // Of the Contains overloads on Enumerable, only one takes two parameters (source,
                // value); it is selected and then closed over string.
                var methodContainsList = typeof(Enumerable).GetMethods()
                    .Where(x => x.Name == "Contains")
                    .Single(x => x.GetParameters().Length == 2)
                    .MakeGenericMethod(typeof(string));

                // The constant is typed as IEnumerable<string> so it fits the generic method's
                // first parameter, whatever collection type the caller passed in.
                var fkList = Expression.Constant(ownerIds, typeof(IEnumerable<string>));
                var fkProperty = Expression.Property(parameter, "OwnerId");

                var containsFKExpression = Expression.Call(methodContainsList, fkList, fkProperty);
                nestedPropertyExpression = Expression.Or(nestedPropertyExpression, containsFKExpression);
            }

            Expression<Func<T, bool>> lambda = Expression.Lambda<Func<T, bool>>(nestedPropertyExpression, parameter);
            return query.Where(lambda);
        }

        /// <summary>
        /// Sorting is ascending only and follows the order of the names. Keys are boxed to object
        /// so that one lambda type serves every property type. For example, ["Name","Id"] becomes
        /// OrderBy(x =&gt; (object)x.Name).ThenBy(x =&gt; (object)x.Id). An empty list returns the
        /// query unchanged.
        /// </summary>
        public static IQueryable<T> AddSorting<T>(this IQueryable<T> query, IEnumerable<string> properties)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            bool isFirst = true;

            foreach (var propPath in properties)
            {
                Expression<Func<T, object>> keySelector = Expression.Lambda<Func<T, object>>(
                    Expression.Convert(Expression.Property(parameter, propPath), typeof(object)), parameter
                );

                if (isFirst)
                {
                    query = query.OrderBy(keySelector);
                    isFirst = false;
                }
                else
                {
                    // After the first OrderBy the query is an IOrderedQueryable, so ThenBy adds a
                    // secondary key instead of replacing the earlier ordering.
                    query = (query as IOrderedQueryable<T>).ThenBy(keySelector);
                }
            }

            return query;
        }
    }
}
