/*
 * Wraps a factory that combines two operand expressions into one condition expression. The
 * delegate overload adapts an ordinary object predicate: it boxes both operands to object and
 * emits an invocation of a lambda that calls the delegate.
 */
using System.Linq.Expressions;

namespace ZaldeTec.Core.Infrastructure.Helpers;

public sealed class ConditionExpression
{
    private ConditionExpression(Func<Expression, Expression, Expression> func) => _func = func;

    public static ConditionExpression Make(Func<Expression, Expression, Expression> func)
        => new(func);

    public static ConditionExpression Make(Func<object, object, bool> func)
    {
        Expression<Func<object, object, bool>> methodExpression = (propertyValue, parameterValue) => func(propertyValue, parameterValue);
        Func<Expression, Expression, Expression> invoke = (a, b) =>
        {
            UnaryExpression cA = Expression.Convert(a, typeof(object));
            UnaryExpression cB = Expression.Convert(b, typeof(object));
            // Converting both operands to object first lets the same lambda accept operands of any
            // type.
            return Expression.Invoke(methodExpression, cA, cB);
        };
        return new(invoke);
    }

    private Func<Expression, Expression, Expression> _func;

    public Expression Make(Expression operandA, Expression operandB)
        => _func.Invoke(operandA, operandB);
}
