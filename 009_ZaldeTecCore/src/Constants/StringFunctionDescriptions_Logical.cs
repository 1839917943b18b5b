/*
 * Holds help text for the conditional and null-testing functions and for the functions Null, True
 * and False, which return constants.
 */
namespace ZaldeTec.Core.Constants;

partial class StringFunctionDescriptions
{
	public const string IF_DESCRIPTION = "IF() принимает 2-3 параметра: условие; действие, если условие истинно; действие, если условие ложно.";

    /// <summary>
    /// value_if_false is optional, so If(condition, value_if_true) matches the two-parameter case
    /// named in the description.
    /// </summary>
    public const string IF_SYNTAX = "If(condition, value_if_true[, value_if_false])";

    public const string ISNULL_DESCRIPTION = "ISNULL() выполняет проверку выражения на NULL.";

    public const string ISNULL_SYNTAX = "IsNull(expr)";

    public const string NULL_DESCRIPTION = "NULL() возвращает значение NULL.";

    /// <summary>
    /// The constant functions take no arguments, so their templates are empty calls.
    /// </summary>
    public const string NULL_SYNTAX = "Null()";

    public const string TRUE_DESCRIPTION = "TRUE() возвращает значение TRUE.";

    public const string TRUE_SYNTAX = "True()";

    public const string FALSE_DESCRIPTION = "FALSE() возвращает значение FALSE.";

    public const string FALSE_SYNTAX = "False()";
}
