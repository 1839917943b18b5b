using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: the Null constant.
/// </summary>
public interface INullExpressionProperties : IBaseExpressionProperties
{
}
