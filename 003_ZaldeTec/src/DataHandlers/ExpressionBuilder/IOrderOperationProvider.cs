/*
 * Builds the four ordering comparisons between two Expr operands; IBetweenOperationProvider
 * extends this interface, so its implementers must provide these too.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IOrderOperationProvider
{
    public Expr GreaterThen(Expr left, Expr right);
    public Expr LessThen(Expr left, Expr right);
    public Expr GreaterEqualThen(Expr left, Expr right);
    public Expr LessEqualThen(Expr left, Expr right);
}
