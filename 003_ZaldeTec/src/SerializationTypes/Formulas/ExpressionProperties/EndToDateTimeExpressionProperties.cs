using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Свойства выражения конца функции Local.ToDateTime(…)
/// </summary>
/// <param name="Level">Уровень вложенности формул</param>
public record struct EndToDateTimeExpressionProperties(int Level) : IDateOperationExpressionProperties
{
    /// <summary>
    /// Holds only Level, so any two ToDateTime ends at the same depth are equal.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new EndToDateTimeExpressionProperties(Level);
}
