/*
 * Collects filter predicates for an entity type T. Bind creates a list, passes a context wrapping
 * it to the caller's bindings delegate, and returns whatever the delegate added. Through the
 * context, the delegate either adds raw predicates on T or adds filters written for another type
 * P, which are turned into predicates on T through a map expression.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Extensions;

public static class QueryFilterExtension
{
    public static IEnumerable<Expression<Func<T, bool>>> Bind<T>(
        this IQueryFilter<T> filter,
        Action<EntityFilterContext<T>> bindings)
    {
        var list = new List<Expression<Func<T, bool>>>();

        var context = new EntityFilterContext<T>(list);

        bindings(context);

        return list;
    }

    public sealed record EntityFilterContext<T>(List<Expression<Func<T, bool>>> Expressions)
    {
        public void Add<P>(IQueryFilter<P> filter, Expression<Func<T, P>> map)
        {
            // A null sub-filter contributes nothing instead of failing.
            if (filter == null)
            {
                return;
            }

            var filters = filter.GetFilters();

            foreach (var filterPart in filters)
            {
                // Each part is passed through map.Replace and added as its own predicate.
                Expressions.Add(map.Replace(filterPart));
            }
        }

        public void AddPredicate(Expression<Func<T, bool>> predicate)
        {
            Expressions.Add(predicate);
        }
    }
}
