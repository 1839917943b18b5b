/*
 * Wraps an existing Expr in a conversion that yields its string form.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IConvertableToString
{
    public Expr ConvertToString(Expr expr);
}
