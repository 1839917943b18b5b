/*
 * Adds a three-operand range test to the four ordering comparisons it inherits.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IBetweenOperationProvider: IOrderOperationProvider
{
	Expr Between(Expr left, Expr from, Expr to);
}
