using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Свойства выражения начала функции Local.ToDateTime(…)
/// </summary>
/// <param name="Level">Уровень вложенности формул</param>
public record struct StartToDateTimeExpressionProperties(int Level) : IDateOperationExpressionProperties
{
    /// <summary>
    /// Start and end carry the same Level field and are told apart only by their record type.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new StartToDateTimeExpressionProperties(Level);
}
