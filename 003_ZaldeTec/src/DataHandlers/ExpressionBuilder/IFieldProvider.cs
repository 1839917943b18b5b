/*
 * Turns a field name into an Expr that refers to that field.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IFieldProvider
{
    public Expr Field(string fieldName);
}
