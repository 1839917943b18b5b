/*
 * Collects sort keys for an entity type T. Bind passes a context over a new list to the caller's
 * bindings and returns the PropertySort entries the bindings added.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Extensions;

public static class QueryOrderingExtension
{
    public static IEnumerable<PropertySort<T>> Bind<T>(
        this IQueryOrdering<T> filter,
        Action<EntitySortContext<T>> bindings)
    {
        var list = new List<PropertySort<T>>();

        var context = new EntitySortContext<T>(list);

        bindings(context);

        return list;
    }

    public sealed record EntitySortContext<T>(List<PropertySort<T>> Expressions)
    {
        public void Add(SortDirection direction, Expression<Func<T, object>> expression)
        {
            // Undefined enum values and SortDirection.None are silently skipped, so a property
            // with no requested direction adds no sort.
            if (Enum.IsDefined(direction) && direction != SortDirection.None)
            {
                Expressions.Add(new PropertySort<T>(direction, expression));
            }
        }
    }
}
