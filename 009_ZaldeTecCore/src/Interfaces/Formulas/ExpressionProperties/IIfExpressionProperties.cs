using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: part of an If expression (If, Then, End).
/// </summary>
public interface IIfExpressionProperties : IBaseExpressionProperties
{
}
