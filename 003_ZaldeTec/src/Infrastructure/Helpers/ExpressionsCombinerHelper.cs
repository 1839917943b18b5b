/*
 * Builds boolean predicate expression trees in two ways: by joining several predicates into one
 * with LinqKit's Or and And, and by moving a predicate onto another type. That second way goes
 * through either a member selector or Any/All over a selected collection. The moving methods rely
 * on the private ParameterReplacer, which swaps one lambda parameter for another expression and
 * leaves the rest of the tree intact. Results stay expression trees rather than compiled
 * delegates.
 */
using System.Linq.Expressions;
using LinqKit;

namespace ZaldeTec.Infrastructure.Helpers;

public static class ExpressionsCombinerHelper
{
    // Combine multiple Or expressions
    public static Expression<Func<T, bool>> CombineOr<T>(
        params Expression<Func<T, bool>>[] expressions)
    {
        ArgumentNullException.ThrowIfNull(expressions);

        // An empty array gives a predicate that matches nothing, and a single expression is
        // returned unchanged.
        if (expressions.Length == 0)
            return x => false;

        var combined = expressions[0];
        // Folds left, so for a, b, c the result is (a Or b) Or c.
        foreach (var expr in expressions.Skip(1))
        {
            combined = combined.Or(expr);
        }

        return combined;
    }

    // Combine multiple And expressions
    public static Expression<Func<T, bool>> CombineAnd<T>(
        params Expression<Func<T, bool>>[] expressions)
    {
        ArgumentNullException.ThrowIfNull(expressions);

        // As in CombineOr, an empty array yields the always-false predicate.
        if (expressions.Length == 0)
            return x => false;

        var combined = expressions[0];
        // Folds left, so for a, b, c the result is (a And b) And c.
        foreach (var expr in expressions.Skip(1))
        {
            combined = combined.And(expr);
        }

        return combined;
    }

    /// <summary>
    ///     Transforms an expression from one type to another
    /// </summary>
    public static Expression<Func<TTarget, bool>> TransformTo<TSource, TTarget>(
        this Expression<Func<TSource, bool>> sourceExpression,
        Expression<Func<TTarget, TSource>> selector)
    {
        ArgumentNullException.ThrowIfNull(sourceExpression);
        ArgumentNullException.ThrowIfNull(selector);

        var parameter = selector.Parameters[0];

        // Inlines the selector body wherever the source parameter appears, so p => p.Age > 18 with
        // u => u.Person becomes u => u.Person.Age > 18.
        var replacer = new ParameterReplacer(sourceExpression.Parameters[0], selector.Body);
        var body = replacer.Visit(sourceExpression.Body);

        // The new lambda takes the selector's own parameter, which the inlined body refers to.
        return Expression.Lambda<Func<TTarget, bool>>(body, parameter);
    }

    /// <summary>
    ///     Transforms an expression from one type to another with collection context
    /// </summary>
    public static Expression<Func<TTarget, bool>> TransformToCollection<TSource, TTarget>(
        this Expression<Func<TSource, bool>> sourceExpression,
        Expression<Func<TTarget, IEnumerable<TSource>>> collectionSelector,
        CollectionOperationType collectionOperation)
    {
        ArgumentNullException.ThrowIfNull(sourceExpression);
        ArgumentNullException.ThrowIfNull(collectionSelector);

        var parameter = collectionSelector.Parameters[0];

        // Create the inner expression by replacing the parameter
        var innerParameter = Expression.Parameter(typeof(TSource), "item");
        // Rebinds the predicate to a fresh parameter named item so it can become the lambda
        // argument of Any or All.
        var replacer = new ParameterReplacer(sourceExpression.Parameters[0], innerParameter);
        var body = replacer.Visit(sourceExpression.Body);

        var innerExpression = Expression.Lambda<Func<TSource, bool>>(body, innerParameter);

        // Create the collection operation
        var operationMethod = collectionOperation switch
        {
            CollectionOperationType.Any => nameof(Enumerable.Any),
            CollectionOperationType.All => nameof(Enumerable.All),
            _ => throw new ArgumentOutOfRangeException(nameof(collectionOperation))
        };

        // Resolves the generic Enumerable method by name with TSource as its type argument, giving
        // for example u => u.Orders.Any(item => ...).
        var collectionCall = Expression.Call(
            typeof(Enumerable),
            operationMethod,
            [typeof(TSource)],
            collectionSelector.Body,
            innerExpression);

        return Expression.Lambda<Func<TTarget, bool>>(collectionCall, parameter);
    }

    public enum CollectionOperationType
    {
        Any,
        All
    }

    private class ParameterReplacer : ExpressionVisitor
    {
        private readonly Expression _newExpr;
        private readonly ParameterExpression _oldParam;

        public ParameterReplacer(ParameterExpression oldParam, Expression newExpr)
        {
            _oldParam = oldParam;
            _newExpr = newExpr;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Matching is by reference, so only that exact parameter object is replaced, while
            // other parameters stay, even those with the same name.
            return node == _oldParam ? _newExpr : node;
        }
    }
}
