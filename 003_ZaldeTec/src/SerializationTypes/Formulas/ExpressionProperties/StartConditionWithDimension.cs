/*
 * Marks the start of a condition-with-dimension block by its nesting level alone. DeepCopy returns
 * a new boxed instance with that Level, and Deconstruct hands it back out.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartConditionWithDimension : IBaseExpressionProperties
{
    public StartConditionWithDimension(int Level) : this()
    {
        this.Level = Level;
    }

    public int Level { get; set; }

    public IBaseExpressionProperties DeepCopy()
    {
        return new StartConditionWithDimension(Level);
    }

    public readonly void Deconstruct(out int Level)
    {
        Level = this.Level;
    }
}
