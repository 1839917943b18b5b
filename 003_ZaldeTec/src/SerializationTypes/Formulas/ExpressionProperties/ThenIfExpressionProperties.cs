/*
 * Holds an if-expression's properties as a record struct whose only state is Level.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// ' , '
/// </summary>
/// <param name="Level"></param>
public record struct ThenIfExpressionProperties(int Level) : IIfExpressionProperties
{
    /// <summary>
    /// Rebuilds the value from Level and hands it back boxed, so callers get an independent copy.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new ThenIfExpressionProperties(Level);
}
