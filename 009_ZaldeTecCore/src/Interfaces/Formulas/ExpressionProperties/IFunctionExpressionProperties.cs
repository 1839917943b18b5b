using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: start or end of a conversion function (ToDecimal, ToInt64, AssumeNotNull, ...).
/// </summary>
public interface IFunctionExpressionProperties : IBaseExpressionProperties
{
}
