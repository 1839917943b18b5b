/*
 * Carries one int Level as date-operation expression properties and copies it by value through
 * DeepCopy.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct EndDateExpressionProperties(int Level)
  : IDateOperationExpressionProperties
{
  /// <summary>
  /// The copy comes back as the interface type, so the new struct is boxed.
  /// </summary>
  public IBaseExpressionProperties DeepCopy() => new EndDateExpressionProperties(Level);
}
