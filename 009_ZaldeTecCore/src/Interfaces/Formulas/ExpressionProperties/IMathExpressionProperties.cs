using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Marks the expression parts of a math function call.
/// </summary>
public interface IMathExpressionProperties : IBaseExpressionProperties
{
}
