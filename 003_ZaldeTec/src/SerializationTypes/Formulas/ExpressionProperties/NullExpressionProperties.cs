/*
 * Describes a null expression that carries only its nesting level. It holds just an int, so the
 * plain `with` copy in DeepCopy is already fully independent.
 */
using ZaldeTec.Core.Enums.Attributes.Formulas.Functions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

[PixGroup(PixGroupPropertyEnum.NullExpression)]
public record struct NullExpressionProperties(int Level) : INullExpressionProperties
{
    /// <inheritdoc />
    public IBaseExpressionProperties DeepCopy() => this with { };
}
