/*
 * Zero through Many take implicit values 0 to 3, so each value equals its count except Many.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public enum FilterArguments
{
	Zero,
	One,
	Two,
	Many
}
