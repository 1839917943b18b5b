/*
 * Wraps one Expr into a null test or into its negation.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface INullCheckProvider
{
	Expr IsNull(Expr expr);
	Expr IsNotNull(Expr expr);
}
