/*
 * Base expression part that adds a read-only FunctionType, as the math variant does.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface IStringOperationExpressionProperties : IBaseExpressionProperties
{
    public FunctionType FunctionType { get; }
}
