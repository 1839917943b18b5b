using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

/// <summary>
/// A simple (GardeBex) aggregate expression: aliasable, coalescable and identified by its UId.
/// </summary>
public interface ISimpleExpressionProperties : IBaseExpressionProperties, IAggregateValueExpression,
    IAliasableExpression, ICoalescableExpression, IUIdExpression
{
}
