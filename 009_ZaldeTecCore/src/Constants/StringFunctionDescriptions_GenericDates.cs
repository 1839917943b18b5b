/*
 * Adds description and syntax text for the date helpers; here each pair sits on adjacent lines.
 */
namespace ZaldeTec.Core.Constants;

partial class StringFunctionDescriptions
{
    public const string DATE_DESCRIPTION = "Преобразует формат выражения в значение даты, используя формат, указанный в строке форматирования.";
    /// <summary>
    /// The string holds two alternative forms joined by a backslash. The backslash is escaped as \\
    /// in the literal, so the text shows a single one between the two forms.
    /// </summary>
    public const string DATE_SYNTAX = "Date(number[, format])\\Date(datetime[, format])";

    public const string TODAY_DESCRIPTION = "Возвращает текущую дату.";
    public const string TODAY_SYNTAX = "Today()";

    public const string ADD_MONTHS_DESCRIPTION = "Возвращает дату через n месяцев после даты начала startdate или, если n отрицательное, — дату за n месяцев до startdate.";
    public const string ADD_MONTHS_SYNTAX = "AddMonths(startdate, n [, mode])";

    public const string ADD_YEARS_DESCRIPTION = "Возвращает дату через n лет после даты начала startdate или, если n отрицательное, — дату за n лет до startdate.";
    public const string ADD_YEARS_SYNTAX = "AddYears(startdate, n)";

    public const string INTERVAL_DESCRIPTION = "Позволяет управлять интервалами периодов. Number - в виде положительного целого числа. В аргументе возможно использовать переменную. Поддерживаемые типы интервалов: SECOND, MINUTE, HOUR, DAY, WEEK, MONTH, QUARTER, YEAR.";
    /// <summary>
    /// INTERVAL is written as a keyword form without parentheses, for example INTERVAL 3 MONTH,
    /// unlike the call-style templates elsewhere.
    /// </summary>
    public const string INTERVAL_SYNTAX = "INTERVAL number typeInterval";
}
