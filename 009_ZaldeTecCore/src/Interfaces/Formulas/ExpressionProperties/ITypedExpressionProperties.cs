/*
 * Exposes a read-only Type for an expression, and extends no other interface.
 */
namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface ITypedExpressionProperties
{
    public Type Type { get; }
}
