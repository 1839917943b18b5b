/*
 * String functions take every operand as text rather than as Expr, so count, startIndex and length
 * are strings, not numbers.
 */
namespace ZaldeTec.DataHandlers.ExpressionBuilder;

internal interface IStringFunctionsExpressionProvider
{
	Expr CastToString(string argument, bool needAlias = false);
	Expr Uppercase(string argument);
	Expr Lowercase(string argument);
	Expr Left(string argument, string count);
	Expr Right(string argument, string count);
	/// <summary>
	/// length may be omitted, which leaves it null for the implementation to handle.
	/// </summary>
	Expr Substring(string argument, string startIndex, string length = null);
	Expr Replace(string argument, string oldValue, string newValue);
	Expr Length(string argument);
	/// <summary>
	/// Concat takes any number of text values through a params array.
	/// </summary>
	Expr Concat(params string[] values);
	Expr Reverse(string argument);
	Expr Position(string argument, string subString);
	Expr ToUnicodeString(string argument);
	Expr EscapeString(string input);
}
