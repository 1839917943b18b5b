using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Свойства выражения конца функции Local.ToDate(…)
/// </summary>
/// <param name="Level">Уровень вложенности формул</param>
public record struct EndToDateExpressionProperties(int Level) : IDateOperationExpressionProperties
{
    /// <summary>
    /// Copying keeps only Level, the sole state, so the copy is equal to this value.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new EndToDateExpressionProperties(Level);
}
