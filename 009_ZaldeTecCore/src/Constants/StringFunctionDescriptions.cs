/*
 * Holds Russian-language help text for the expression functions as compile-time constant pairs: a
 * _DESCRIPTION sentence says what a function returns, and a _SYNTAX template shows its call form.
 * The class is static and partial, so the same class continues in sibling files grouped by kind of
 * function; this part covers the text functions. The members are const, so their values are copied
 * into every assembly that uses them when that assembly is compiled. Changing a text therefore
 * needs those callers rebuilt.
 */
namespace ZaldeTec.Core.Constants;

public static partial class StringFunctionDescriptions
{
	/// <summary>
	/// Each function has a DESCRIPTION and SYNTAX pair that share a name prefix, such as
	/// LEFT_DESCRIPTION and LEFT_SYNTAX. New entries should keep that pairing.
	/// </summary>
	public const string LEFT_DESCRIPTION = "LEFT() возвращает строку, состоящую из первых (крайних слева) символов входной строки, где число символов определяется вторым аргументом.";

    public const string LEFT_SYNTAX = "Left(text, count)";

    public const string RIGHT_DESCRIPTION = "RIGHT() возвращает строку, состоящую из первых (крайних справа) символов входной строки, где число символов определяется вторым аргументом.";

    public const string RIGHT_SYNTAX = "Right(text, count)";

    public const string MID_DESCRIPTION = "MID() возвращает часть входной строки, которая начинается с символа, определенного вторым аргументом \"start\", и возвращает количество символов, определенных третьим аргументом \"count\".";

    /// <summary>
    /// Square brackets in a syntax template mark an optional argument, so both Mid(text, start) and
    /// Mid(text, start, count) match this form.
    /// </summary>
    public const string MID_SYNTAX = "Mid(text, start[, count])";

    public const string LTRIM_DESCRIPTION = "LTRIM() возвращает входную строку без начальных пробелов.";

    public const string LTRIM_SYNTAX = "LTrim(text)";

    public const string RTRIM_DESCRIPTION = "RTRIM() возвращает входную строку без конечных пробелов.";

    public const string RTRIM_SYNTAX = "RTrim(text)";

    public const string TRIM_DESCRIPTION = "TRIM() возвращает входную строку без начальных и конечных пробелов.";

    public const string TRIM_SYNTAX = "Trim(text)";

    public const string UPPER_DESCRIPTION = "UPPER() преобразует все символы входной строки в верхний регистр для всех буквенных символов в выражении.";

    public const string UPPER_SYNTAX = "Upper(text)";

    public const string LOWER_DESCRIPTION = "LOWER() преобразует все символы входной строки в нижний регистр.";

    public const string LOWER_SYNTAX = "Lower(text)";

    public const string CAPITALIZE_DESCRIPTION = "CAPITALIZE() возвращает строку, в которой все слова начинаются с заглавной буквы.";

    public const string CAPITALIZE_SYNTAX = "Capitalize(text)";

    public const string LEN_DESCRIPTION = "LEN() возвращает длину входной строки.";

    public const string LEN_SYNTAX = "Len(text)";

    public const string REPLACE_DESCRIPTION = "REPLACE() ищет в строке все совпадения с указанным фрагментом (подстрокой) и заменяет каждое из них на другой фрагмент (подстроку), затем возвращает строку.";

    public const string REPLACE_SYNTAX = "Replace(text, from_str, to_str)";

    public const string SUBFIELD_DESCRIPTION = "SUBFIELD() извлекает компоненты подстроки из поля родительской строки, где поля исходной записи состоят из двух или более частей, разделённых знаком-разделителем.";

    /// <summary>
    /// field_no is optional here, which gives the shorter form SubField(text, delimiter).
    /// </summary>
    public const string SUBFIELD_SYNTAX = "SubField(text, delimiter[, field_no])";
}
