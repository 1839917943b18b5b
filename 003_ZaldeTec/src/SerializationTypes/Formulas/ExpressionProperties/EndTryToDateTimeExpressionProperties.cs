/*
 * Wraps one int Level as date-operation expression properties, and DeepCopy builds a fresh
 * instance holding that same Level.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct EndTryToDateTimeExpressionProperties(int Level)
  : IDateOperationExpressionProperties
{
  public IBaseExpressionProperties DeepCopy() => new EndTryToDateTimeExpressionProperties(Level);
}
