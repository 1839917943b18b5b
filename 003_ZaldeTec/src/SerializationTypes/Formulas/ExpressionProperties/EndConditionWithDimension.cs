/*
 * Marks the end of a condition-with-dimension block by recording only its nesting level. DeepCopy
 * and Deconstruct both work solely on that Level value.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct EndConditionWithDimension : IBaseExpressionProperties
{
    public EndConditionWithDimension(int Level) : this()
    {
        this.Level = Level;
    }

    public int Level { get; set; }

    public IBaseExpressionProperties DeepCopy()
    {
        return new EndConditionWithDimension(Level);
    }

    public readonly void Deconstruct(out int Level)
    {
        Level = this.Level;
    }
}
