/*
 * Builds case-insensitive pattern matches and their negations from two Expr operands.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface ICaseInsensitiveLikeOperationProvider
{
    Expr ILike(Expr left, Expr right);
    Expr NotILike(Expr left, Expr right);
}
