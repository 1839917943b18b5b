/*
 * Pairs an ILike expression with its negation, each built from two Expr operands.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface ICaseInsensitiveLikeOperationProvider
{
	Expr ILike(Expr left, Expr right);
	Expr NotILike(Expr left, Expr right);
}
