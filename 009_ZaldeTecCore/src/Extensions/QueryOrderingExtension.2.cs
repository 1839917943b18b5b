/*
 * Collects sort entries: Bind passes a context to the caller's bindings, which add a direction and
 * key selector for each property to sort on.
 */
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;

namespace ZaldeTec.Core.Extensions;

public static class QueryOrderingExtension
{
    public static IEnumerable<PropertySort<T>> Bind<T>(this IQueryOrdering<T> filter, Action<EntitySortContext<T>> bindings)
    {
        var expressions = new List<PropertySort<T>>();
        var context = new EntitySortContext<T>(expressions);
        bindings(context);

        return expressions;
    }

    public sealed record EntitySortContext<T>(List<PropertySort<T>> Expressions)
    {
        public void Add(SortDirection direction, Expression<Func<T, object>> expression)
        {
            // Undefined enum values and NONE_SORTED are dropped, so only real sort directions
            // reach the list that ApplyOrdering later uses.
            if (Enum.IsDefined(typeof(SortDirection), direction) && direction != SortDirection.NONE_SORTED)
                Expressions.Add(new(direction, expression));
        }
    }
}
