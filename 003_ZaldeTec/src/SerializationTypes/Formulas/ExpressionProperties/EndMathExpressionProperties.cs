using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Свойства выражения конца математической функции 
/// </summary>
/// <param name="Level">Уровень вложенности формул</param>
public record struct EndMathExpressionProperties(int Level) : IMathExpressionProperties
{
    /// <summary>
    /// The end marker holds no function kind, so ends of ceil, round and abs at one Level compare
    /// equal.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new EndMathExpressionProperties(Level);
}
