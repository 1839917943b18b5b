/*
 * Reuses a filter written for one type on another by rewriting its predicates. Bind gives the
 * caller a context, and each Add call maps a filter on a related type P through a selector from T
 * to P. The collected predicates are then returned as predicates over T.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Query.Extensions;

public static class QueryFilterExtension
{

    /// <summary>
    /// Puts the map body in place of the predicate's parameter. For example, p =&gt; p.Age &gt; 18
    /// with x =&gt; x.Owner gives x =&gt; x.Owner.Age &gt; 18.
    /// </summary>
    private static Expression<Func<T, bool>> Replace<T, P>(Expression<Func<P, bool>> predicate, Expression<Func<T, P>> map)
    {
        return Expression.Lambda<Func<T, bool>>(
            AutoMapper.Execution.ExpressionBuilder.Replace(predicate.Body, predicate.Parameters.Single(), map.Body),
            map.Parameters.Single()
        );
    }


    public record EntityFilterContext<T>(List<Expression<Func<T, bool>>> Expressions){

        public void Add<P>(IQueryFilter<P> filter, Expression<Func<T, P>> map)
        {
            if (filter == null)
                return;
            
            foreach(var f in filter.GetFilters())
            {
                Expressions.Add(Replace(f, map));
            }
        }
    }

    public static IEnumerable<Expression<Func<T, bool>>> Bind<T>(this IQueryFilter<T> filter, Action<EntityFilterContext<T>> bindings)
    {
        var expressions = new List<Expression<Func<T, bool>>>();
        var ctx = new EntityFilterContext<T>(expressions);
        bindings(ctx);
        return expressions;
    }


}
