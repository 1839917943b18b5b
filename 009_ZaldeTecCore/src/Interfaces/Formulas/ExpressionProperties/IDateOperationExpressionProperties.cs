using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: date operation (start or end of a date function such as ToDateTime).
/// </summary>
public interface IDateOperationExpressionProperties : IBaseExpressionProperties
{
}
