/*
 * Composes a projection with a predicate on its result by substituting the predicate's parameter
 * with the projection body, using AutoMapper's expression Replace; for example, x => x.Address
 * combined with a => a.City == "N" gives x => x.Address.City == "N".
 */
using System.Linq.Expressions;

using AutoMapper.Execution;

namespace ZaldeTec.Core.Extensions;

public static class ExpressionExtensions
{
    public static Expression<Func<T, bool>> Replace<T, P>(
        this Expression<Func<T, P>> map,
        Expression<Func<P, bool>> predicate)
    {
        Expression body = predicate.Body.Replace(predicate.Parameters.Single(), map.Body);
        Expression<Func<T, bool>> lambda = Expression.Lambda<Func<T, bool>>(body, map.Parameters.Single());

        return lambda;
    }
}
