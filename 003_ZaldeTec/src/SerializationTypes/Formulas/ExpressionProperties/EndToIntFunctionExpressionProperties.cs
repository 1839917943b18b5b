/*
 * Holds the properties of a cast-to-Int function expression, whose only state is Level.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Cast to Int
/// </summary>
/// <param name="Level"></param>
public record struct EndToIntFunctionExpressionProperties(int Level) : IFunctionExpressionProperties
{
    /// <summary>
    /// Returned through the interface, the new struct is boxed, so the copy does not change when
    /// this value does.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new EndToIntFunctionExpressionProperties(Level);
}
