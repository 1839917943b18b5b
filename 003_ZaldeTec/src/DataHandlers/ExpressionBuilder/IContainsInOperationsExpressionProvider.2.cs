/*
 * Builds membership tests whose right operand is a single Expr, not a list.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IContainsInOperationsExpressionProvider
{
	Expr In(Expr left, Expr right);
	Expr NotIn(Expr left, Expr right);
}
