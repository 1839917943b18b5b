/*
 * Turns a field name given as plain text into a field-reference Expr.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IFieldProvider
{
	Expr Field(string fieldName);
}
