/*
 * Holds an int Level for a date-operation expression and is also typed as
 * INonDeterministicFunction besides IDateOperationExpressionProperties.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartNowExpressionProperties(int Level)
  : IDateOperationExpressionProperties,
    INonDeterministicFunction
{
  /// <summary>
  /// The copy keeps Level unchanged.
  /// </summary>
  public IBaseExpressionProperties DeepCopy() => new StartNowExpressionProperties(Level);
}
