using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: a dimension (field) of a formula.
/// </summary>
public interface IDimensionExpressionProperties : IBaseExpressionProperties
{
}
