/*
 * Holds help text for building a date from parts, for snapping a date to the start or end of its
 * month, quarter or year, and for Now.
 */
namespace ZaldeTec.Core.Constants;

partial class StringFunctionDescriptions
{
    public const string MAKE_DATE_DESCRIPTION = "Dозвращает дату, рассчитанную в формате год YYYY, месяц MM и день DD в формате локали, по умолчанию.";
    /// <summary>
    /// Month and day nest, so MakeDate(YYYY) and MakeDate(YYYY, MM) are valid forms, but a day
    /// cannot be given without a month.
    /// </summary>
    public const string MAKE_DATE_SYNTAX = "MakeDate(YYYY [ , MM [ , DD ] ])";

    public const string QUARTER_START_DESCRIPTION = "Функция определяет, на какой квартал приходится date. Затем она возвращает метку времени в формате даты для первой миллисекунды первого месяца этого квартала.";
    /// <summary>
    /// The quarter and year templates take period_no and first_month_of_year, and the second can
    /// only follow the first. The month templates take period_no alone.
    /// </summary>
    public const string QUARTER_START_SYNTAX = "QuarterStart(date[, period_no[, first_month_of_year]])";

    /// <summary>
    /// The quarter-end and year texts add that the first month defaults to January and can be moved
    /// with first_month_of_year. The quarter-start text does not say this.
    /// </summary>
    public const string QUARTER_END_DESCRIPTION = "Функция quarterend() определяет, на какой квартал приходится дата. Затем она возвращает метку времени в формате даты для последней миллисекунды последнего месяца этого квартала. По умолчанию первым месяцем года является январь. Однако также можно изменить первый месяц, используя аргумент first_month_of_year в функции quarterend().";
    public const string QUARTER_END_SYNTAX = "QuarterEnd(date[, period_no[, first_month_of_year]])";

    public const string YEAR_START_DESCRIPTION = "Определяет, на какой год приходится дата. Затем она возвращает метку времени в формате даты для первой миллисекунды этого года. По умолчанию первым месяцем года является январь. Однако первый месяц можно изменить, используя аргумент first_month_of_year в функции yearstart().";
    public const string YEAR_START_SYNTAX = "YearStart(date[, period_no[, first_month_of_year]])";

    public const string YEAR_END_DESCRIPTION = "Определяет, на какой год приходится дата. Затем она возвращает метку времени в формате даты для последней миллисекунды этого года. По умолчанию первым месяцем года является январь. Однако также можно изменить первый месяц, используя аргумент first_month_of_year в функции yearend().";
    public const string YEAR_END_SYNTAX = "YearEnd(date[, period_no[, first_month_of_year]])";

    /// <summary>
    /// Start texts describe the first millisecond of the period and end texts the last one, so a
    /// start and end pair together bound the whole period.
    /// </summary>
    public const string MONTH_START_DESCRIPTION = "Возвращает значение, соответствующее метке времени, включающей первую миллисекунду первого дня месяца, содержащего значение, указанное в поле date.";
    public const string MONTH_START_SYNTAX = "MonthStart(date[, period_no])";

    public const string MONTH_END_DESCRIPTION = "Возвращает значение, соответствующее метке времени последней миллисекунды месяца, содержащего значение, указанное в поле date.";
    public const string MONTH_END_SYNTAX = "MonthEnd(date[, period_no])";

    public const string NOW_DESCRIPTION = "Возвращает метку текущего времени.";

    /// <summary>
    /// Now is a call with no arguments, like Today in the generic dates part.
    /// </summary>
    public const string NOW_SYNTAX = "Now()";
}
