/*
 * Describes a number expression by its nesting level and its expression text. Both values are
 * immutable, so the shallow `with` copy in DeepCopy fully separates the copy from the original.
 */
using ZaldeTec.Core.Enums.Attributes.Formulas.Functions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

[PixGroup(PixGroupPropertyEnum.NumberExpression)]
public record struct NumberExpressionProperties
    (int Level, string Expression) : INumberExpressionProperties, IValueExpression
{
    /// <inheritdoc />
    public IBaseExpressionProperties DeepCopy() => this with { };
}
