/*
 * Collects sort steps for an ordering object. Bind creates an empty list, lets the caller's
 * callback add direction and key pairs through the context, and returns the list in the order the
 * pairs were added.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Query.Extensions;

public static class QueryOrderingExtension
{ 
    public record EntitySortContext<T>(List<PropertySort<T>> Expressions){
        public void Add(SortDirection direction, Expression<Func<T, object>> expression)
        {
            // Only ASC and DESC are kept, and any other direction value is dropped without notice.
            switch (direction)
            {
                case SortDirection.DESC:
                case SortDirection.ASC:
                    Expressions.Add(new PropertySort<T>(direction, expression));
                    break;
            }
        }
    }

    public static IEnumerable<PropertySort<T>> Bind<T>(this IQueryOrdering<T> filter, Action<EntitySortContext<T>> bindings)
    {
        var expressions = new List<PropertySort<T>>();
        var ctx = new EntitySortContext<T>(expressions);
        bindings(ctx);
        return expressions;
    }


}
