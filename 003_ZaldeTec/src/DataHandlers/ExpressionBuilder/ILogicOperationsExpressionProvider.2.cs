/*
 * Combines Expr nodes with binary Or and And and with unary Not.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface ILogicOperationsExpressionProvider
{
	Expr Or(Expr left, Expr right);
	Expr And(Expr left, Expr right);
	Expr Not(Expr expr);
}
