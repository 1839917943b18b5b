/*
 * Builds boolean lambdas over expression trees by swapping a lambda's parameter for another
 * expression, using the Replace extension imported from AutoMapper.Execution. One method composes
 * a projection with a predicate; the other joins any number of predicates into a single lambda.
 */
using System.Linq.Expressions;
using AutoMapper.Execution;

namespace ZaldeTec.Core.Extensions;

public static class ExpressionExtensions
{
    /// <summary>
    /// Example: https://stackoverflow.com/questions/2337358/replacing-expression-parameters-in-expression-trees
    /// </summary>
    public static Expression<Func<T, bool>> Replace<T, P>(this Expression<Func<T, P>> map, Expression<Func<P, bool>> predicate)
    {
        // Puts map's body where predicate's parameter was. For example, map x => x.Name and
        // predicate s => s.Length > 3 give x => x.Name.Length > 3.
        return Expression.Lambda<Func<T, bool>>(predicate.Body.Replace(predicate.Parameters.Single(), map.Body), map.Parameters.Single());
    }

    /// <summary>
    /// Example: https://stackoverflow.com/questions/9803479/join-all-the-query-filters-in-a-variable-number-list-using-expressiontrees-or-l
    /// </summary>
    public static Expression<Func<T, bool>> AndAll<T>(this IEnumerable<Expression<Func<T, bool>>> predicates)
    {
        // The input is enumerated only once.
        var predList = predicates.ToList();
        var param = Expression.Parameter(typeof(T), "param");

        if (!predList.Any())
        {
            // With no predicates the result is param => true, so the filter keeps every item.
            return Expression.Lambda<Func<T, bool>>(Expression.Constant(true), param);
        }

        Expression expBody = null;
        foreach (var pred in predList)
        {
            // Each predicate has its own parameter object, so it is rebased onto the shared param
            // before joining.
            var exp = pred.Body.Replace(pred.Parameters.Single(), param);
            // The result is left-nested AndAlso, which short-circuits: ((p1 && p2) && p3).
            expBody = expBody == null ? exp : Expression.AndAlso(expBody, exp);
        }

        return Expression.Lambda<Func<T, bool>>(expBody, param);
    }
}
