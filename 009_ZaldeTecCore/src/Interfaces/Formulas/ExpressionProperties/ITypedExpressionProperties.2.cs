/*
 * Exposes the runtime Type of an expression's value.
 */
namespace ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

public interface ITypedExpressionProperties
{ 
    Type Type { get; }
}
