using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Свойства выражения начала функции Local.ToDate(…)
/// </summary>
/// <param name="Level">Уровень вложенности формул</param>
public record struct StartToDateExpressionProperties(int Level) : IDateOperationExpressionProperties
{
    /// <summary>
    /// Never equal to the ToDateTime start at the same Level, because record equality also requires
    /// the same type.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new StartToDateExpressionProperties(Level);
}
