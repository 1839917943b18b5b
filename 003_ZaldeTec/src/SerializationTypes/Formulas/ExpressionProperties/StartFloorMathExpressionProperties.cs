/*
 * Value-type record whose FunctionType is always Floor. Level is its only stored field, so
 * DeepCopy and Deconstruct use the level alone, and two instances with the same level compare
 * equal under record equality.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct StartFloorMathExpressionProperties : IStartMathExpressionProperties
{
    public StartFloorMathExpressionProperties(int Level)
    {
        this.Level = Level;
    }

    public int Level { readonly get; set; }

    public FunctionType FunctionType => FunctionType.Floor;
    
    public IBaseExpressionProperties DeepCopy()
    {
        return new StartFloorMathExpressionProperties(Level);
    }

    public readonly void Deconstruct(out int Level)
    {
        Level = this.Level;
    }
}
