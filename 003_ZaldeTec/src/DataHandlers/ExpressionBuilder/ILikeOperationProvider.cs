/*
 * Builds pattern-match expressions and their negations from two Expr operands.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface ILikeOperationProvider
{
    Expr Like(Expr left, Expr right);
    Expr NotLike(Expr left, Expr right);
}
