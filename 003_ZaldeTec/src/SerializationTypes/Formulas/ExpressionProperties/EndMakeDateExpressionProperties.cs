/*
 * Stores an int Level for a date-operation expression, and record struct equality compares two
 * instances by that Level alone.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct EndMakeDateExpressionProperties(int Level)
  : IDateOperationExpressionProperties
{
  public IBaseExpressionProperties DeepCopy() => new EndMakeDateExpressionProperties(Level);
}
