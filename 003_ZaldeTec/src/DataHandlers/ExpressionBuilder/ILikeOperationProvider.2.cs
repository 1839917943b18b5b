/*
 * Pairs a Like pattern-match expression with its NotLike negation over two Expr operands.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface ILikeOperationProvider
{
	Expr Like(Expr left, Expr right);
	Expr NotLike(Expr left, Expr right);
}
