/*
 * Enumerates how many operands a filter takes; members get the implicit values 0 through 3.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public enum FilterArguments
{
    Zero,
    One,
    Two,
    Many
}
