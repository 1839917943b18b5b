using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: the count of selected values of a field.
/// </summary>
public interface IGetSelectedCountExpressionProperties : IBaseExpressionProperties
{
}
