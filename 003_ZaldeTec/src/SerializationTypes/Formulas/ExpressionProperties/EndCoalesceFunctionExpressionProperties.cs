using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// The Coalesce function finds the first expression that is not empty, or the last expression in the series of expressions. This function does not perform an implicit cast.
/// </summary>
/// <param name="Level"></param>
/// <param name="Expression"></param>
public readonly record struct EndCoalesceFunctionExpressionProperties(int Level, string? Expression = null) : IFunctionExpressionProperties, IValueExpression
{
    /// <summary>
    /// Level and Expression both carry over, and Expression stays null if it was never set, so the
    /// copy compares equal.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new EndCoalesceFunctionExpressionProperties(Level, Expression);
}
