/*
 * Combines two Expr operands into an equality or an inequality comparison expression.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IEqualOperationProvider
{
	Expr Equal(Expr left, Expr right);
	Expr NotEqual(Expr left, Expr right);
}
