/*
 * Stores one int Level for a date-operation expression, and DeepCopy rebuilds the struct from that
 * Level through its interface type.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartMakeDateExpressionProperties(int Level)
  : IDateOperationExpressionProperties
{
  public IBaseExpressionProperties DeepCopy() => new StartMakeDateExpressionProperties(Level);
}
