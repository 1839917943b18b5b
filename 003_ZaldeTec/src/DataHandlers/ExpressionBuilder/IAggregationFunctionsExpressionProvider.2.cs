/*
 * Each method turns a string argument, not an Expr, into an aggregate Expr such as Min or CountD.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public interface IAggregationFunctionsExpressionProvider
{
	Expr Min(string argument);
	Expr Max(string argument);
	Expr Avg(string argument);
	Expr Sum(string argument);
	Expr Count(string argument);
	Expr CountD(string argument);
}
