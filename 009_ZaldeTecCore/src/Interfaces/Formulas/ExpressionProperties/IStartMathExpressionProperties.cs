/*
 * Math expression part that also carries the base Level and cloning, plus a FunctionType.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface IStartMathExpressionProperties : IMathExpressionProperties, IBaseExpressionProperties
{
    public FunctionType FunctionType { get; }
}
