/*
 * Closes an if block at a given nesting level. Unlike the else-if record it carries no expression
 * text, and DeepCopy returns a fresh boxed instance holding the same Level.
 */
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct EndIfExpressionProperties : IIfExpressionProperties
{
    public EndIfExpressionProperties(int Level) : this()
    {
        this.Level = Level;
    }

    public int Level { get; set; }

    public IBaseExpressionProperties DeepCopy()
    {
        return new EndIfExpressionProperties(Level);
    }

    public readonly void Deconstruct(out int Level)
    {
        Level = this.Level;
    }
}
