/*
 * Expression part that adds a logical operator, held as a string.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface ILogicExpressionProperties : IBaseExpressionProperties
{
    string Operator { get; }
}
