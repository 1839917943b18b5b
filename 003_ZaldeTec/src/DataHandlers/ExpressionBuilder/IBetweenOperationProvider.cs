/*
 * Adds a range check to the ordering comparisons it inherits from IOrderOperationProvider.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IBetweenOperationProvider : IOrderOperationProvider
{
    public Expr Between(Expr left, Expr from, Expr to);
}
