/*
 * Builds null and not-null tests, each over a single Expr operand.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface INullCheckProvider
{
    public Expr IsNull(Expr expr);

    public Expr IsNotNull(Expr expr);
}
