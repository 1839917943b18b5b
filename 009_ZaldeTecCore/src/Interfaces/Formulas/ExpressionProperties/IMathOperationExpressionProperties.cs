using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: a math operator.
/// </summary>
public interface IMathOperationExpressionProperties : IBaseExpressionProperties
{
}
