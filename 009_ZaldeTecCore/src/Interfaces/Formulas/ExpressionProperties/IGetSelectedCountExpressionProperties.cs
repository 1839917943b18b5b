using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// Formula element: the count of selected values of a field.
/// </summary>
public interface IGetSelectedCountExpressionProperties : IBaseExpressionProperties, IAliasableExpression, IEntityExpression, IUIdExpression
{
}
