/*
 * Holds an if-expression's properties as a class record, unlike its struct siblings, with Level as
 * its only state.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// ' . '
/// </summary>
/// <param name="Level"></param>
public record StartIfExpressionProperties(int Level) : IIfExpressionProperties
{
    /// <summary>
    /// Being a reference type, a fresh instance is built so the copy shares no object with this
    /// one.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new StartIfExpressionProperties(Level);
}
