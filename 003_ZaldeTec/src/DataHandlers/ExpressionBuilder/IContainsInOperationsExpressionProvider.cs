/*
 * Builds membership tests and their negations, checking the left operand against the right.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IContainsInOperationsExpressionProvider
{
    public Expr In(Expr left, Expr right);
    public Expr NotIn(Expr left, Expr right);
}
