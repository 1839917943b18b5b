/*
 * Value-type record whose only stored state is a nesting level. DeepCopy rebuilds it from that
 * level, and Deconstruct returns the level, so two instances with equal levels compare equal.
 */
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct ConcatExpressionProperties : IBaseExpressionProperties
{
    public ConcatExpressionProperties(int Level)
    {
        this.Level = Level;
    }

    public int Level { readonly get; set; }

    public IBaseExpressionProperties DeepCopy()
    {
        return new ConcatExpressionProperties(Level);
    }

    public readonly void Deconstruct(out int Level)
    {
        Level = this.Level;
    }
}
