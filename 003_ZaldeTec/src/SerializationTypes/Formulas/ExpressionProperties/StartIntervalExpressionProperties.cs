/*
 * Carries a single int Level as date-operation expression properties, with record struct value
 * equality on that field.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartIntervalExpressionProperties(int Level)
  : IDateOperationExpressionProperties
{
  /// <summary>
  /// The copy is returned through the interface, so the new struct is boxed.
  /// </summary>
  public IBaseExpressionProperties DeepCopy() => new StartIntervalExpressionProperties(Level);
}
