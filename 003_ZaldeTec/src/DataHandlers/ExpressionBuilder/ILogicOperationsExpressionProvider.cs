/*
 * Combines Expr values with binary Or and And, and negates one with unary Not.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface ILogicOperationsExpressionProvider
{
    public Expr Or(Expr left, Expr right);
    public Expr And(Expr left, Expr right);
    public Expr Not(Expr expr);
}
