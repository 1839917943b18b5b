/*
 * Marks the start of a FunctionType.Round math function at a given formula nesting level.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Свойства выражения начала математической функции 
/// </summary>
/// <param name="Level">Уровень вложенности формул</param>
public record struct StartRoundMathExpressionProperties(int Level) : IStartMathExpressionProperties
{
    public FunctionType FunctionType => FunctionType.Round;

    /// <summary>
    /// Level is the only stored value, so rebuilding from it gives a full independent copy.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new StartRoundMathExpressionProperties(Level);
}
