/*
 * Marks the start of a division at a nesting level. Unlike EndDivisionExpressionProperties, it
 * holds no child list, so a plain `with` copy is a full copy.
 */
using ZaldeTec.Core.Enums.Attributes.Formulas.Functions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

[PixGroup(PixGroupPropertyEnum.DivisionExpression)]
public record struct StartDivisionExpressionProperties(int Level) : IDivisionExpressionProperties
{
    /// <inheritdoc />
    public IBaseExpressionProperties DeepCopy() => this with { };
}
