/*
 * Holds the properties of a cast-to-Int64 function expression, whose only state is Level.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Cast to Int64
/// </summary>
/// <param name="Level"></param>
public record struct StartToInt64FunctionExpressionProperties(int Level) : IFunctionExpressionProperties
{
    /// <summary>
    /// Builds a new struct from Level; returning it through the interface boxes it as a separate
    /// copy.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new StartToInt64FunctionExpressionProperties(Level);
}
