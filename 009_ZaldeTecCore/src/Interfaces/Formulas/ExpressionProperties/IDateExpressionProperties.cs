using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: a date value or a date function.
/// </summary>
public interface IDateExpressionProperties : IBaseExpressionProperties
{
}
