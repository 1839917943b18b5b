/*
 * Keeps an int Level for a date-operation expression, with value equality and hashing supplied by
 * the record struct.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartDateExpressionProperties(int Level)
  : IDateOperationExpressionProperties
{
  public IBaseExpressionProperties DeepCopy() => new StartDateExpressionProperties(Level);
}
