/*
 * Expression properties that select a field's values, combining alias, UId and entity field data
 * with a Separator string and a MaxValues limit.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface IGetFieldSelectionExpressionProperties : IBaseExpressionProperties, ICloneable<IBaseExpressionProperties>, IAliasableExpression, IUIdExpression, IEntityExpression
{
    public string Separator { get; }
    public int MaxValues { get; }
}
