using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: a string value.
/// </summary>
public interface IStringExpressionProperties : IBaseExpressionProperties
{
}
