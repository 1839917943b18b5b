/*
 * Collects a filter's predicates: Bind hands a context to the caller's bindings, which add
 * predicates directly or pull them from nested filters remapped onto the entity.
 */
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;

namespace ZaldeTec.Core.Extensions;

public static class QueryFilterExtension
{
    public static IEnumerable<Expression<Func<T, bool>>> Bind<T>(this IQueryFilter<T> filter, Action<EntityFilterContext<T>> bindings)
    {
        var expressions = new List<Expression<Func<T, bool>>>();
        var context = new EntityFilterContext<T>(expressions);
        // The bindings run synchronously and fill the same list the context holds, so it is
        // complete when returned.
        bindings(context);

        return expressions;
    }

    public sealed record EntityFilterContext<T>(List<Expression<Func<T, bool>>> Expressions)
    {
        /// <summary>
        /// A null nested filter adds nothing, so optional sub-filters can be bound without checks.
        /// </summary>
        public void Add<P>(IQueryFilter<P>? filter, Expression<Func<T, P>> map)
        {
            if (filter == null)
                return;

            foreach (var exp in filter!.GetFilters())
            {
                // Each nested predicate over P is combined with the map from T to P via Replace,
                // giving one predicate over T per nested filter expression.
                Expressions.Add(map.Replace(exp));
            }
        }

        public void AddPredicate(Expression<Func<T, bool>> predicate)
        {
            Expressions.Add(predicate);
        }
    };
}
