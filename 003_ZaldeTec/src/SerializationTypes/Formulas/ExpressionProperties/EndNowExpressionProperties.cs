/*
 * Holds an int Level for a date-operation expression and implements INonDeterministicFunction
 * alongside IDateOperationExpressionProperties.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct EndNowExpressionProperties(int Level)
  : IDateOperationExpressionProperties,
    INonDeterministicFunction
{
  /// <summary>
  /// The copy carries only Level, since no other state exists.
  /// </summary>
  public IBaseExpressionProperties DeepCopy() => new EndNowExpressionProperties(Level);
}
