/*
 * Value-type record for the constant true. Expression always returns the text "true". Level is its
 * only stored field, so DeepCopy, Deconstruct and equality depend only on that level.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public record struct TrueConstantsExpressionProperties : IConstantExpression
{
    public TrueConstantsExpressionProperties(int Level)
    {
        this.Level = Level;
    }

    public int Level { readonly get; set; }

    public string Expression => "true";

    public IBaseExpressionProperties DeepCopy()
    {
        return new TrueConstantsExpressionProperties(Level);
    }

    public readonly void Deconstruct(out int Level)
    {
        Level = this.Level;
    }
}
