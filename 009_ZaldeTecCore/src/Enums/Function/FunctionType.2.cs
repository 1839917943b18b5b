/*
 * Catalogues expression functions by attaching a Function attribute to each member. The attribute
 * carries the member's FunctionsGroup, an optional array of databases, an optional field data type
 * group, a Russian description and a call template. Eleven members pass no database array: No, the
 * six basic aggregates, DISTINCT, IF, GetSelectedCount and GetFieldSelection. Every other member
 * names PostgreSql and Clickhouse, or Clickhouse alone. FunctionsGroup, declared below, supplies
 * the first attribute argument.
 */
using ZaldeTec.Core.Attributes;

namespace ZaldeTec.Core.Enums.Function
{
    /// <summary>
    /// Values are implicit, running from No = 0 to Concat = 47 in declaration order. Inserting a
    /// member anywhere but the end renumbers every member after it, so any stored or serialized
    /// integer would then name a different function. Declaration order mixes groups, so a member's
    /// group must be read from its attribute, not from its position.
    /// </summary>
    public enum FunctionType
    {
        /// <summary>
        /// Placeholder for no function; it alone uses FunctionsGroup.No and is the only member that
        /// passes IsActive explicitly.
        /// </summary>
        [Function(FunctionsGroup.No, IsActive: true)]
        No,

        /// <summary>
        /// Square brackets in these templates mark optional parts, so both Min(field_name) and
        /// Min(TOTAL field_name) fit this one. FieldDataType is set only on the six entries MIN
        /// through COUNTD: MIN, MAX, COUNT and COUNTD pass All, while AVG and SUM narrow it.
        /// </summary>
        [Function(
            FunctionsGroup.Aggregate,
            FieldDataType: DataSetFieldDataTypesGroup.All,
            Description: "MIN() возвращает минимальное значение в столбце.",
            FormatFunction: "Min({[SetExpression]} [TOTAL] field_name)")]
        MIN,

        [Function(
            FunctionsGroup.Aggregate,
            FieldDataType: DataSetFieldDataTypesGroup.All,
            Description: "MAX() возвращает максимальное значение в столбце.",
            FormatFunction: "Max({[SetExpression]} [TOTAL] field_name)")]
        MAX,

        /// <summary>
        /// Passes Numeric, whereas SUM passes NumericAndBoolean, so the two differ exactly on
        /// Boolean fields.
        /// </summary>
        [Function(
            FunctionsGroup.Aggregate,
            FieldDataType: DataSetFieldDataTypesGroup.Numeric,
            Description: "AVG() вычисляет среднее значение в столбце.",
            FormatFunction: "Avg({[SetExpression]} [TOTAL] field_name)")]
        AVG,

        [Function(
            FunctionsGroup.Aggregate,
            FieldDataType: DataSetFieldDataTypesGroup.NumericAndBoolean,
            Description: "SUM() суммирует значения в столбце.",
            FormatFunction: "Sum({[SetExpression]} [TOTAL] field_name)")]
        SUM,

        [Function(
            FunctionsGroup.Aggregate,
            FieldDataType: DataSetFieldDataTypesGroup.All,
            Description: "COUNT() подсчитывает количество строк, соответствующих условию.",
            FormatFunction: "Count({[SetExpression]} [TOTAL] field_name)")]
        COUNT,

        /// <summary>
        /// Its Description and FormatFunction are word for word those of DISTINCT below; the two
        /// members differ only in group, Aggregate here and NonAggregate there.
        /// </summary>
        [Function(
            FunctionsGroup.Aggregate,
            FieldDataType: DataSetFieldDataTypesGroup.All,
            Description:
            "DISTINCT устраняет дубликаты в данных при агрегировании или выборке.",
            FormatFunction: "Aggregation(Distinct field_name)")]
        COUNTD,

        /// <summary>
        /// Median and Concat are the only Aggregate members limited to Clickhouse alone; Aggr names
        /// both databases.
        /// </summary>
        [Function(
            FunctionsGroup.Aggregate,
            new[] { DataBaseSupport.Clickhouse },
            Description: "MEDIAN() вычисляет медиану диапазона значений в столбце.",
            FormatFunction: "Median({[SetExpression]} [TOTAL] field_name)")]
        Median,

        /// <summary>
        /// The database array is the second positional argument, after the group. The template
        /// takes an inner aggregation followed by one or more dimensions.
        /// </summary>
        [Function(
            FunctionsGroup.Aggregate,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            Description: "AGGR() возвращает массив значений вычислений для указанного измерения (нескольких измерений).",
            FormatFunction: "Aggr(inner_aggregation, dimension1, dimension2, ...)")]
        Aggr,

        [Function(
            FunctionsGroup.NonAggregate,
            Description: "DISTINCT устраняет дубликаты в данных при агрегировании или выборке.",
            FormatFunction: "Aggregation(Distinct field_name)")]
        DISTINCT,

        /// <summary>
        /// The third argument is optional in the template, matching the two or three parameters
        /// named in the description.
        /// </summary>
        [Function(
            FunctionsGroup.NonAggregate,
            Description: "IF() принимает 2-3 параметра: условие; действие, если условие истинно; действие, если условие ложно.",
            FormatFunction: "If(condition, value_if_true[, value_if_false])")]
        IF,

        [Function(
            FunctionsGroup.NonAggregate,
            Description: "GETSELECTEDCOUNT() возвращает количество значений, выбранных в фильтре для указанного поля.",
            FormatFunction: "GetSelectedCount(field_name)")]
        GetSelectedCount,

        /// <summary>
        /// Null, True, False and IsNull pass both databases, unlike the other NonAggregate members,
        /// which pass no database array.
        /// </summary>
        [Function(
            FunctionsGroup.NonAggregate,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            Description: "NULL() возвращает значение NULL.",
            FormatFunction: "Null()")]
        Null,

        [Function(
            FunctionsGroup.NonAggregate,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            Description: "TRUE() возвращает значение TRUE.",
            FormatFunction: "True()")]
        True,

        [Function(
            FunctionsGroup.NonAggregate,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            Description: "FALSE() возвращает значение FALSE.",
            FormatFunction: "False()")]
        False,

        [Function(
            FunctionsGroup.NonAggregate,
            Description: "GETFIELDSELECTION() возвращает строку с текущими выборками в поле.",
            FormatFunction: "GetFieldSelections(field_name [, value_sep [, max_values]])")]
        GetFieldSelection,

        [Function(
            FunctionsGroup.NonAggregate,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            Description: "ISNULL() выполняет проверку выражения на NULL.",
            FormatFunction: "IsNull(expr)")]
        IsNull,

        /// <summary>
        /// All five math functions (Ceil, Floor, Round, Mod and Fabs) name PostgreSql and
        /// Clickhouse. Ceil, Floor and Round share the optional step and offset arguments, with
        /// offset usable only after step.
        /// </summary>
        [Function(
            FunctionsGroup.GeneralMathFunctions,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            Description: "CEIL() округляет заданное значение в большую сторону до ближайшего кратного заданного числа, сдвигая его на число смещения, указанное в функции.",
            FormatFunction: "Ceil(x[, step[, offset]])")]
        Ceil,

        [Function(
            FunctionsGroup.GeneralMathFunctions,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            Description: "FLOOR() округляет значение в меньшую сторону до ближайшего кратного числа, предшествующего целому числу в значении, сдвигая его на величину смещения.",
            FormatFunction: "Floor(x[, step[, offset]])")]
        Floor,

        [Function(
            FunctionsGroup.GeneralMathFunctions,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            Description: "ROUND() округляет значение в большую или меньшую сторону до ближайшего целого числа, сдвигая его на величину смещения.",
            FormatFunction: "Round(x[, step[, offset]])")]
        Round,

        [Function(
            FunctionsGroup.GeneralMathFunctions,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            Description: "MOD() возвращает неотрицательный остаток целочисленного деления.",
            FormatFunction: "Mod(integer_number1, integer_number2)")]
        Mod,

        [Function(
            FunctionsGroup.GeneralMathFunctions,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            Description: "FABS() возвращает абсолютное значение.",
            FormatFunction: "Fabs(x)")]
        Fabs,

        /// <summary>
        /// Every GeneralStringFunctions member from Left through Subfield names Clickhouse alone,
        /// as does every GeneralDateFunctions member.
        /// </summary>
        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "LEFT() возвращает строку, состоящую из первых (крайних слева) символов входной строки, где число символов определяется вторым аргументом.",
            FormatFunction: "Left(text, count)")]
        Left,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "RIGHT() возвращает строку, состоящую из первых (крайних справа) символов входной строки, где число символов определяется вторым аргументом.",
            FormatFunction: "Right(text, count)")]
        Right,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "MID() возвращает часть входной строки, которая начинается с символа, определенного вторым аргументом \"start\", и возвращает количество символов, определенных третьим аргументом \"count\".",
            FormatFunction: "Mid(text, start[, count])")]
        Mid,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "LTRIM() возвращает входную строку без начальных пробелов.",
            FormatFunction: "LTrim(text)")]
        LTrim,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "RTRIM() возвращает входную строку без конечных пробелов.",
            FormatFunction: "RTrim(text)")]
        RTrim,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "TRIM() возвращает входную строку без начальных и конечных пробелов.",
            FormatFunction: "Trim(text)")]
        Trim,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "UPPER() преобразует все символы входной строки в верхний регистр для всех буквенных символов в выражении.",
            FormatFunction: "Upper(text)")]
        Upper,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "LOWER() преобразует все символы входной строки в нижний регистр.",
            FormatFunction: "Lower(text)")]
        Lower,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "CAPITALIZE() возвращает строку, в которой все слова начинаются с заглавной буквы.",
            FormatFunction: "Capitalize(text)")]
        Capitalize,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "LEN() возвращает длину входной строки.",
            FormatFunction: "Len(text)")]
        Len,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "REPLACE() ищет в строке все совпадения с указанным фрагментом (подстрокой) и заменяет каждое из них на другой фрагмент (подстроку), затем возвращает строку.",
            FormatFunction: "Replace(text, from_str, to_str)")]
        Replace,

        [Function(
            FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "SUBFIELD() извлекает компоненты подстроки из поля родительской строки, где поля исходной записи состоят из двух или более частей, разделённых знаком-разделителем.",
            FormatFunction: "SubField(text, delimiter[, field_no])")]
        Subfield,

        /// <summary>
        /// The doubled backslash in this C# literal is a single backslash in the string. It
        /// separates two call forms, Date(number[, format]) and Date(datetime[, format]).
        /// </summary>
        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Преобразует формат выражения в значение даты, используя формат, указанный в строке форматирования.",
            FormatFunction: "Date(number[, format])\\Date(datetime[, format])")]
        Date,

        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Возвращает текущую дату.",
            FormatFunction: "Today()")]
        Today,

        /// <summary>
        /// A negative n moves the date backwards, and mode is an optional third argument.
        /// </summary>
        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Возвращает дату через n месяцев после даты начала startdate или, если n отрицательное, — дату за n месяцев до startdate.",
            FormatFunction: "AddMonths(startdate, n [, mode])")]
        AddMonths,

        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Возвращает дату через n лет после даты начала startdate или, если n отрицательное, — дату за n лет до startdate.",
            FormatFunction: "AddYears(startdate, n)")]
        AddYears,

        /// <summary>
        /// The only member that passes ForList: false. Its template is a keyword phrase, INTERVAL
        /// number typeInterval, rather than a call.
        /// </summary>
        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Позволяет управлять интервалами периодов.",
            FormatFunction: "INTERVAL number typeInterval", ForList: false)]
        Interval,

        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Dозвращает дату, рассчитанную в формате год YYYY, месяц MM и день DD в формате локали, по умолчанию.",
            FormatFunction: "MakeDate(YYYY [ , MM [ , DD ] ])")]
        MakeDate,

        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Функция определяет, на какой квартал приходится date. Затем она возвращает метку времени в формате даты для первой миллисекунды первого месяца этого квартала.",
            FormatFunction: "QuarterStart(date[, period_no[, first_month_of_year]])")]
        QuarterStart,

        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Функция quarterend() определяет, на какой квартал приходится дата. Затем она возвращает метку времени в формате даты для последней миллисекунды последнего месяца этого квартала. По умолчанию первым месяцем года является январь. Однако также можно изменить первый месяц, используя аргумент first_month_of_year в функции quarterend().",
            FormatFunction: "QuarterEnd(date[, period_no[, first_month_of_year]])")]
        QuarterEnd,

        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Определяет, на какой год приходится дата. Затем она возвращает метку времени в формате даты для первой миллисекунды этого года. По умолчанию первым месяцем года является январь. Однако первый месяц можно изменить, используя аргумент first_month_of_year в функции yearstart().",
            FormatFunction: "YearStart(date[, period_no[, first_month_of_year]])")]
        YearStart,

        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Определяет, на какой год приходится дата. Затем она возвращает метку времени в формате даты для последней миллисекунды этого года. По умолчанию первым месяцем года является январь. Однако также можно изменить первый месяц, используя аргумент first_month_of_year в функции yearend().",
            FormatFunction: "YearEnd(date[, period_no[, first_month_of_year]])")]
        YearEnd,

        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Возвращает значение, соответствующее метке времени, включающей первую миллисекунду первого дня месяца, содержащего значение, указанное в поле date.",
            FormatFunction: "MonthStart(date[, period_no])")]
        MonthStart,

        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Возвращает значение, соответствующее метке времени последней миллисекунды месяца, содержащего значение, указанное в поле date.",
            FormatFunction: "MonthEnd(date[, period_no])")]
        MonthEnd,

        [Function(
            FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Возвращает метку текущего времени.",
            FormatFunction: "Now()")]
        Now,
        
        /// <summary>
        /// Declared last although it belongs to the Aggregate group. The template allows DISTINCT
        /// and TOTAL, and its optional trailing arguments are nested, so sort_weight can only
        /// follow a delimiter.
        /// </summary>
        [Function(
            FunctionsGroup.Aggregate,
            new[] { DataBaseSupport.Clickhouse },
            Description: "Возвращает агрегированное объединение строк всех значений выражения, оцениваемого по каждому измерению",
            FormatFunction: "Concat({[SetExpression]} [DISTINCT] [TOTAL] field_name[, delimiter[, sort_weight]])")]
        Concat
    }

    /// <summary>
    /// Backed by byte, with implicit values No = 0 through NonAggregate = 5. NonAggregate has the
    /// highest number even though its FunctionType members are declared before the math, string and
    /// date ones.
    /// </summary>
    public enum FunctionsGroup : byte
    {
        No,
        Aggregate,
        GeneralMathFunctions,
        GeneralStringFunctions,
        GeneralDateFunctions,
        NonAggregate
    }
}
