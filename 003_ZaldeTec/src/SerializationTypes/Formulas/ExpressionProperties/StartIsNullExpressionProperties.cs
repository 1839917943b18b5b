/*
 * Marks where an is-null section starts, keeping only the nesting level. A copy from DeepCopy is
 * boxed separately, so setting its Level leaves this instance unchanged.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartIsNullExpressionProperties : IBaseExpressionProperties
{
    public StartIsNullExpressionProperties(int Level) : this()
    {
        this.Level = Level;
    }    
    public int Level { get; set; }

    public IBaseExpressionProperties DeepCopy()
    {
        return new StartIsNullExpressionProperties(Level);
    }

    public readonly void Deconstruct(out int Level)
    {
        Level = this.Level;
    }
}
