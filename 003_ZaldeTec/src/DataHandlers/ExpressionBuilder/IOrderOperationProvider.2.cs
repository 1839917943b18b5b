/*
 * Builds the four ordering comparisons between two Expr operands; IBetweenOperationProvider
 * extends this set with Between.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IOrderOperationProvider
{
	Expr GreaterThen(Expr left, Expr right);
	Expr LessThen(Expr left, Expr right);
	Expr GreaterEqualThen(Expr left, Expr right);
	Expr LessEqualThen(Expr left, Expr right);
}
