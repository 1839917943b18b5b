/*
 * Holds a math operation's expression text at a nesting level as a mutable value. Through its two
 * interfaces it serves both as an operation and as a value-bearing expression, and Deconstruct
 * returns Level and Expression in constructor order.
 */
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct MathOperationExpressionProperties : IMathOperationExpressionProperties, IValueExpression
{
    public MathOperationExpressionProperties(int Level, string Expression) : this()
    {
        this.Level = Level;
        this.Expression = Expression;
    }

    public int Level { get; set; }

    public string Expression { get; set; }

    public IBaseExpressionProperties DeepCopy()
    {
        // The with expression copies both properties. Expression is reassigned to itself, so the
        // boxed result equals this instance but is a separate copy.
        return this with { Expression = Expression };
    }

    public readonly void Deconstruct(out int Level, out string Expression)
    {
        Level = this.Level;
        Expression = this.Expression;
    }
}
