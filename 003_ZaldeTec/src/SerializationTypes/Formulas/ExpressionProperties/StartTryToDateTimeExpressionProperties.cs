/*
 * Wraps an int Level as date-operation expression properties, and two instances with equal Level
 * compare equal as record structs.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartTryToDateTimeExpressionProperties(int Level)
  : IDateOperationExpressionProperties
{
  public IBaseExpressionProperties DeepCopy() => new StartTryToDateTimeExpressionProperties(Level);
}
