/*
 * Marks where an is-null section ends, storing nothing but the nesting level. DeepCopy returns a
 * new instance with that Level, which callers can change without touching this value.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct EndIsNullExpressionProperties : IBaseExpressionProperties
{
    public EndIsNullExpressionProperties(int Level) : this()
    {
        this.Level = Level;
    }

    public int Level { get; set; }

    public IBaseExpressionProperties DeepCopy()
    {
        return new EndIsNullExpressionProperties(Level);
    }

    public readonly void Deconstruct(out int Level)
    {
        Level = this.Level;
    }
}
