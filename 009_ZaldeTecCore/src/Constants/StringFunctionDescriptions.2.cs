/*
 * Holds Russian-language help text for the expression language's functions: each function gets a
 * _DESCRIPTION constant explaining its behavior and a _SYNTAX constant showing its call signature.
 * Because every member is const, C# copies the values into each assembly that references them, so
 * an edit only takes effect once those assemblies are rebuilt. Within the syntax strings, square
 * brackets mark optional arguments, and nested brackets mean an inner argument can only be given
 * together with the one before it.
 */
namespace ZaldeTec.Core.Constants
{
    public static class StringFunctionDescriptions
    {
        /// <summary>
        /// Text-extraction functions: Left and Right require both text and count, while Mid
        /// requires text and start and leaves count optional.
        /// </summary>
        public const string LEFT_DESCRIPTION = "LEFT() возвращает строку, состоящую из первых (крайних слева) символов входной строки, где число символов определяется вторым аргументом.";
        public const string LEFT_SYNTAX = "Left(text, count)";

        public const string RIGHT_DESCRIPTION = "RIGHT() возвращает строку, состоящую из первых (крайних справа) символов входной строки, где число символов определяется вторым аргументом.";
        public const string RIGHT_SYNTAX = "Right(text, count)";

        public const string MID_DESCRIPTION = "MID() возвращает часть входной строки, которая начинается с символа, определенного вторым аргументом \"start\", и возвращает количество символов, определенных третьим аргументом \"count\".";
        public const string MID_SYNTAX = "Mid(text, start[, count])";

        /// <summary>
        /// The three trim variants differ only in which end loses its spaces: leading for LTrim,
        /// trailing for RTrim, both for Trim.
        /// </summary>
        public const string LTRIM_DESCRIPTION = "LTRIM() возвращает входную строку без начальных пробелов.";
        public const string LTRIM_SYNTAX = "LTrim(text)";

        public const string RTRIM_DESCRIPTION = "RTRIM() возвращает входную строку без конечных пробелов.";
        public const string RTRIM_SYNTAX = "RTrim(text)";

        public const string TRIM_DESCRIPTION = "TRIM() возвращает входную строку без начальных и конечных пробелов.";
        public const string TRIM_SYNTAX = "Trim(text)";

        /// <summary>
        /// Upper, Lower, Capitalize and Len each take a single text argument and no options.
        /// </summary>
        public const string UPPER_DESCRIPTION = "UPPER() преобразует все символы входной строки в верхний регистр для всех буквенных символов в выражении.";
        public const string UPPER_SYNTAX = "Upper(text)";

        public const string LOWER_DESCRIPTION = "LOWER() преобразует все символы входной строки в нижний регистр.";
        public const string LOWER_SYNTAX = "Lower(text)";

        public const string CAPITALIZE_DESCRIPTION = "CAPITALIZE() возвращает строку, в которой все слова начинаются с заглавной буквы.";
        public const string CAPITALIZE_SYNTAX = "Capitalize(text)";

        public const string LEN_DESCRIPTION = "LEN() возвращает длину входной строки.";
        public const string LEN_SYNTAX = "Len(text)";

        /// <summary>
        /// Replace needs all three arguments; in SubField only field_no is optional, so the
        /// two-argument form omits which delimited part to take.
        /// </summary>
        public const string REPLACE_DESCRIPTION = "REPLACE() ищет в строке все совпадения с указанным фрагментом (подстрокой) и заменяет каждое из них на другой фрагмент (подстроку), затем возвращает строку.";
        public const string REPLACE_SYNTAX = "Replace(text, from_str, to_str)";

        public const string SUBFIELD_DESCRIPTION = "SUBFIELD() извлекает компоненты подстроки из поля родительской строки, где поля исходной записи состоят из двух или более частей, разделённых знаком-разделителем.";
        public const string SUBFIELD_SYNTAX = "SubField(text, delimiter[, field_no])";

        /// <summary>
        /// Round, Floor and Ceil share one signature: step is optional, and offset sits inside
        /// step's brackets, so a call giving offset must also give step.
        /// </summary>
        public const string ROUND_DESCRIPTION = "ROUND() округляет значение в большую или меньшую сторону до ближайшего целого числа, сдвигая его на величину смещения.";
        public const string ROUND_SYNTAX = "Round(x[, step[, offset]])";

        public const string FLOOR_DESCRIPTION = "FLOOR() округляет значение в меньшую сторону до ближайшего кратного числа, предшествующего целому числу в значении, сдвигая его на величину смещения.";
        public const string FLOOR_SYNTAX = "Floor(x[, step[, offset]])";

        public const string CEIL_DESCRIPTION = "CEIL() округляет заданное значение в большую сторону до ближайшего кратного заданного числа, сдвигая его на число смещения, указанное в функции.";
        public const string CEIL_SYNTAX = "Ceil(x[, step[, offset]])";

        /// <summary>
        /// Mod takes two integers and, by its text, returns a non-negative remainder; Fabs takes
        /// one value.
        /// </summary>
        public const string MOD_DESCRIPTION = "MOD() возвращает неотрицательный остаток целочисленного деления.";
        public const string MOD_SYNTAX = "Mod(integer_number1, integer_number2)";

        public const string FABS_DESCRIPTION = "FABS() возвращает абсолютное значение.";
        public const string FABS_SYNTAX = "Fabs(x)";

        /// <summary>
        /// Count, Sum, Avg, Max, Min and Median share one pattern: an optional set expression in
        /// braces, an optional TOTAL keyword, then the field name.
        /// </summary>
        public const string COUNT_DESCRIPTION = "COUNT() подсчитывает количество строк, соответствующих условию.";
        public const string COUNT_SYNTAX = "Count({[SetExpression]} [TOTAL] field_name)";

        public const string SUM_DESCRIPTION = "SUM() суммирует значения в столбце.";
        public const string SUM_SYNTAX = "Sum({[SetExpression]} [TOTAL] field_name)";

        public const string AVG_DESCRIPTION = "AVG() вычисляет среднее значение в столбце.";
        public const string AVG_SYNTAX = "Avg({[SetExpression]} [TOTAL] field_name)";

        public const string MAX_DESCRIPTION = "MAX() возвращает максимальное значение в столбце.";
        public const string MAX_SYNTAX = "Max({[SetExpression]} [TOTAL] field_name)";

        public const string MIN_DESCRIPTION = "MIN() возвращает минимальное значение в столбце.";
        public const string MIN_SYNTAX = "Min({[SetExpression]} [TOTAL] field_name)";

        public const string MEDIAN_DESCRIPTION = "MEDIAN() вычисляет медиану диапазона значений в столбце.";
        public const string MEDIAN_SYNTAX = "Median({[SetExpression]} [TOTAL] field_name)";

        /// <summary>
        /// Aggr departs from that pattern, taking an inner aggregation followed by one or more
        /// dimensions instead of a field name.
        /// </summary>
        public const string AGGR_DESCRIPTION = "AGGR() возвращает массив значений вычислений для указанного измерения (нескольких измерений).";
        public const string AGGR_SYNTAX = "Aggr(inner_aggregation, dimension1, dimension2, ...)";

        /// <summary>
        /// Concat extends the aggregation pattern with an optional DISTINCT keyword and, after the
        /// field, an optional delimiter that sort_weight may follow.
        /// </summary>
        public const string CONCAT_DESCRIPTION = "Возвращает агрегированное объединение строк всех значений выражения, оцениваемого по каждому измерению";
        public const string CONCAT_SYNTAX = "Concat({[SetExpression]} [DISTINCT] [TOTAL] field_name[, delimiter[, sort_weight]])";

        /// <summary>
        /// If requires a condition and a true value, with the false value optional; IsNull takes
        /// one expression; Null, True and False take no arguments.
        /// </summary>
        public const string IF_DESCRIPTION = "IF() принимает 2-3 параметра: условие; действие, если условие истинно; действие, если условие ложно.";
        public const string IF_SYNTAX = "If(condition, value_if_true[, value_if_false])";

        public const string ISNULL_DESCRIPTION = "ISNULL() выполняет проверку выражения на NULL.";
        public const string ISNULL_SYNTAX = "IsNull(expr)";

        public const string NULL_DESCRIPTION = "NULL() возвращает значение NULL.";
        public const string NULL_SYNTAX = "Null()";

        public const string TRUE_DESCRIPTION = "TRUE() возвращает значение TRUE.";
        public const string TRUE_SYNTAX = "True()";

        public const string FALSE_DESCRIPTION = "FALSE() возвращает значение FALSE.";
        public const string FALSE_SYNTAX = "False()";

        /// <summary>
        /// The only text constant here ending in _USAGE_NOTE rather than _DESCRIPTION; its syntax
        /// shows DISTINCT inside an aggregation call, not as a standalone function.
        /// </summary>
        public const string DISTINCT_USAGE_NOTE = "DISTINCT устраняет дубликаты в данных при агрегировании или выборке.";
        public const string DISTINCT_SYNTAX = "Aggregation(Distinct field_name)";

        /// <summary>
        /// GetSelectedCount takes only a field, while the field-selections function adds an
        /// optional separator, which max_values may follow.
        /// </summary>
        public const string GETSELECTEDCOUNT_DESCRIPTION = "GETSELECTEDCOUNT() возвращает количество значений, выбранных в фильтре для указанного поля.";
        public const string GETSELECTEDCOUNT_SYNTAX = "GetSelectedCount(field_name)";

        public const string GETFIELDSELECTION_DESCRIPTION = "GETFIELDSELECTION() возвращает строку с текущими выборками в поле.";
        public const string GETFIELDSELECTION_SYNTAX = "GetFieldSelections(field_name [, value_sep [, max_values]])";

        public const string DATE_DESCRIPTION = "Преобразует формат выражения в значение даты, используя формат, указанный в строке форматирования.";
        /// <summary>
        /// The doubled backslash is a C# escape that yields one backslash, separating two accepted
        /// forms: a number or a datetime, each with an optional format.
        /// </summary>
        public const string DATE_SYNTAX = "Date(number[, format])\\Date(datetime[, format])";

        /// <summary>
        /// Today takes no arguments; below, AddMonths accepts an optional mode after n, while
        /// AddYears takes only startdate and n.
        /// </summary>
        public const string TODAY_DESCRIPTION = "Возвращает текущую дату.";
        public const string TODAY_SYNTAX = "Today()";

        public const string ADD_MONTHS_DESCRIPTION = "Возвращает дату через n месяцев после даты начала startdate или, если n отрицательное, — дату за n месяцев до startdate.";
        public const string ADD_MONTHS_SYNTAX = "AddMonths(startdate, n [, mode])";

        public const string ADD_YEARS_DESCRIPTION = "Возвращает дату через n лет после даты начала startdate или, если n отрицательное, — дату за n лет до startdate.";
        public const string ADD_YEARS_SYNTAX = "AddYears(startdate, n)";

        public const string INTERVAL_DESCRIPTION = "Позволяет управлять интервалами периодов.";
        /// <summary>
        /// Interval is written as a keyword phrase, without parentheses or commas: a number
        /// followed by the interval type.
        /// </summary>
        public const string INTERVAL_SYNTAX = "INTERVAL number typeInterval";

        public const string MAKE_DATE_DESCRIPTION = "Dозвращает дату, рассчитанную в формате год YYYY, месяц MM и день DD в формате локали, по умолчанию.";
        /// <summary>
        /// MakeDate requires the year; the day may only be given when the month is given too.
        /// </summary>
        public const string MAKE_DATE_SYNTAX = "MakeDate(YYYY [ , MM [ , DD ] ])";

        /// <summary>
        /// The quarter and year boundary functions share optional period_no and
        /// first_month_of_year, the latter only after period_no; the texts give January as the
        /// default first month.
        /// </summary>
        public const string QUARTER_START_DESCRIPTION = "Функция определяет, на какой квартал приходится date. Затем она возвращает метку времени в формате даты для первой миллисекунды первого месяца этого квартала.";
        public const string QUARTER_START_SYNTAX = "QuarterStart(date[, period_no[, first_month_of_year]])";

        public const string QUARTER_END_DESCRIPTION = "Функция quarterend() определяет, на какой квартал приходится дата. Затем она возвращает метку времени в формате даты для последней миллисекунды последнего месяца этого квартала. По умолчанию первым месяцем года является январь. Однако также можно изменить первый месяц, используя аргумент first_month_of_year в функции quarterend().";
        public const string QUARTER_END_SYNTAX = "QuarterEnd(date[, period_no[, first_month_of_year]])";

        public const string YEAR_START_DESCRIPTION = "Определяет, на какой год приходится дата. Затем она возвращает метку времени в формате даты для первой миллисекунды этого года. По умолчанию первым месяцем года является январь. Однако первый месяц можно изменить, используя аргумент first_month_of_year в функции yearstart().";
        public const string YEAR_START_SYNTAX = "YearStart(date[, period_no[, first_month_of_year]])";

        public const string YEAR_END_DESCRIPTION = "Определяет, на какой год приходится дата. Затем она возвращает метку времени в формате даты для последней миллисекунды этого года. По умолчанию первым месяцем года является январь. Однако также можно изменить первый месяц, используя аргумент first_month_of_year в функции yearend().";
        public const string YEAR_END_SYNTAX = "YearEnd(date[, period_no[, first_month_of_year]])";

        /// <summary>
        /// Month boundaries accept period_no but no first_month_of_year argument; Now, like Today,
        /// takes no arguments.
        /// </summary>
        public const string MONTH_START_DESCRIPTION = "Возвращает значение, соответствующее метке времени, включающей первую миллисекунду первого дня месяца, содержащего значение, указанное в поле date.";
        public const string MONTH_START_SYNTAX = "MonthStart(date[, period_no])";

        public const string MONTH_END_DESCRIPTION = "Возвращает значение, соответствующее метке времени последней миллисекунды месяца, содержащего значение, указанное в поле date.";
        public const string MONTH_END_SYNTAX = "MonthEnd(date[, period_no])";

        public const string NOW_DESCRIPTION = "Возвращает метку текущего времени.";
        public const string NOW_SYNTAX = "Now()";

  
    }
}
