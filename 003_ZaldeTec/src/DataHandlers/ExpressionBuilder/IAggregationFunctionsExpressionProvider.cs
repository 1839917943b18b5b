/*
 * Builds aggregate Expr values (minimum, maximum, average, sum, Count and CountD), each from a
 * single argument string.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public interface IAggregationFunctionsExpressionProvider
{
    public Expr Min(string argument);
    public Expr Max(string argument);
    public Expr Avg(string argument);
    public Expr Sum(string argument);
    public Expr Count(string argument);
    public Expr CountD(string argument);
}
