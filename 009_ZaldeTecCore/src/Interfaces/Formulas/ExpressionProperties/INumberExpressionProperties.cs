using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: a number value.
/// </summary>
public interface INumberExpressionProperties : IBaseExpressionProperties
{
}
