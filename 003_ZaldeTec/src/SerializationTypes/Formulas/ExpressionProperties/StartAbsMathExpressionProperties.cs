/*
 * Marks the start of a FunctionType.Fabs math function at a given formula nesting level.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Свойства выражения начала математической функции 
/// </summary>
/// <param name="Level">Уровень вложенности формул</param>
public record struct StartAbsMathExpressionProperties(int Level) : IStartMathExpressionProperties
{
    /// <summary>
    /// This is computed and has no backing field, so record equality and copies depend only on
    /// Level.
    /// </summary>
    public FunctionType FunctionType => FunctionType.Fabs;

    public IBaseExpressionProperties DeepCopy() => new StartAbsMathExpressionProperties(Level);
}
