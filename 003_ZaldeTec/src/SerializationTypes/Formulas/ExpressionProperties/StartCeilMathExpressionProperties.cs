/*
 * Marks the start of a FunctionType.Ceil math function at a given formula nesting level.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Свойства выражения начала математической функции 
/// </summary>
/// <param name="Level">Уровень вложенности формул</param>
public record struct StartCeilMathExpressionProperties(int Level) : IStartMathExpressionProperties
{
    /// <summary>
    /// The function type is fixed per type and not stored, so instances with equal Level are equal
    /// records.
    /// </summary>
    public FunctionType FunctionType => FunctionType.Ceil;

    public IBaseExpressionProperties DeepCopy() => new StartCeilMathExpressionProperties(Level);
}
