/*
 * Expression part that adds a comparison operator, held as a string.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface ICompareOperatorExpressionProperties : IBaseExpressionProperties
{
    string Operator { get; }
}
