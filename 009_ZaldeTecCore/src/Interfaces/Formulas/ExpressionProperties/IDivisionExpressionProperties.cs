using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: start or end of a division.
/// </summary>
public interface IDivisionExpressionProperties : IBaseExpressionProperties
{
}
