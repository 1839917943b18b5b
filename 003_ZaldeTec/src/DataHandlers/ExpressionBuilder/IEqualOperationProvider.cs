/*
 * Builds equality and inequality comparisons between two Expr operands.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IEqualOperationProvider
{
    public Expr Equal(Expr left, Expr right);
    public Expr NotEqual(Expr left, Expr right);
}
