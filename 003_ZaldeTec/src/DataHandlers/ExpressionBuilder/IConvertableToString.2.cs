/*
 * Maps one Expr to another that represents its conversion to string.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IConvertableToString
{
	Expr ConvertToString(Expr expr);
}
