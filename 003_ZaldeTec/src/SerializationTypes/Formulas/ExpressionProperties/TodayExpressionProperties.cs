/*
 * Keeps an int Level for a date-operation expression and implements both
 * IDateOperationExpressionProperties and INonDeterministicFunction.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct TodayExpressionProperties(int Level)
  : IDateOperationExpressionProperties,
    INonDeterministicFunction
{
  /// <summary>
  /// The copy carries only Level, so it equals the original.
  /// </summary>
  public IBaseExpressionProperties DeepCopy() => new TodayExpressionProperties(Level);
}
