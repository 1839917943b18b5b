/*
 * Holds the nesting level and condition text of an else-if branch as a mutable value type.
 * DeepCopy builds a new instance from the same two values, and Deconstruct returns them in
 * constructor order.
 */
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct ElseIfExpressionProperties : IIfExpressionProperties, IValueExpression
{
    public ElseIfExpressionProperties(int Level, string Expression) : this()
    {
        this.Level = Level;
        this.Expression = Expression;
    }

    public int Level { get; set; }

    public string Expression { get; set; }

    /// <summary>
    /// Returning the struct through the interface boxes a separate copy, so a caller setting its
    /// properties does not change this instance.
    /// </summary>
    public IBaseExpressionProperties DeepCopy()
    {
        return new ElseIfExpressionProperties(Level, Expression);
    }

    public readonly void Deconstruct(out int Level, out string Expression)
    {
        Level = this.Level;
        Expression = this.Expression;
    }
}
