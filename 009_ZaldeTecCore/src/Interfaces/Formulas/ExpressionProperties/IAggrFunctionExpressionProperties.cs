using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: an aggregate function.
/// </summary>
public interface IAggrFunctionExpressionProperties : IBaseExpressionProperties
{
}
