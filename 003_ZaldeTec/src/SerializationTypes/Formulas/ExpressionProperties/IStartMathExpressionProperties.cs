using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Свойства выражения описывающие начало вычислений mathOp
/// </summary>
public interface IStartMathExpressionProperties : IMathExpressionProperties
{
    /// <summary>
    /// Тип Функции
    /// </summary>
    FunctionType FunctionType { get; }
}
