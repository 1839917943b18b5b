using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Extension class for methods of the <see cref="IBaseExpressionProperties"/> interface.
/// </summary>
public static class IBaseExpressionPropertiesExtensions
{
    /// <summary>
    /// Check that is constant expression.
    /// </summary>
    /// <param name="properties">Base properties with certainly type.</param>
    public static bool IsConstantExpression(this IBaseExpressionProperties properties)
    {
        // Pure type test; null returns false. CompareOperatorExpressionProperties is a class, so
        // its subclasses match too. Adding a kind here also widens IsOnlyFullTotalOrConstant.
        return properties is ILogicExpressionProperties or IMathOperationExpressionProperties or IConstantExpression
            or INumberExpressionProperties or IStringExpressionProperties or CompareOperatorExpressionProperties;
    }

    /// <summary>
    /// Check for expression can apply application filter.
    /// </summary>
    /// <param name="properties">Expression properties type.</param>
    public static bool IsApplyApplicationFilter(this IBaseExpressionProperties properties)
    {
        // Independent of IsConstantExpression; an expression may match neither list.
        return properties is IGetFieldSelectionExpressionProperties or IGetSelectedCountExpressionProperties
            or IMathExpressionProperties or IStringOperationExpressionProperties
            or IDateOperationExpressionProperties or IDimensionExpressionProperties;
    }

    /// <summary>
    /// Check that is constant or total without grouping expression.
    /// </summary>
    /// <param name="properties">Expression properties.</param>
    public static bool IsOnlyFullTotalOrConstant(this IBaseExpressionProperties properties)
    {
        // A total qualifies only with no grouping. For example, a total grouped by one field
        // returns false, while null or an empty TotalGrouping returns true.
        return properties.IsConstantExpression()
               || (properties is ITotalExpression { TotalGrouping: null or {Count: 0} });
    }
}
