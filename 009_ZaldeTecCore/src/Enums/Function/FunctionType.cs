using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Attributes;

namespace ZaldeTec.Core.Enums.Function;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public enum FunctionType
{
    /// <summary>
    /// Представляет вычисление функций, не имеющих полных реализаций. Логика реализована в коде.
    /// </summary>
    [Function(FunctionsGroup.No, isSqlRequest: true)]
    No = 0,

    /// <summary>
    /// MIN() возвращает минимальное значение в столбце.
    /// </summary>
    [Function(FunctionsGroup.Aggregate, DataSetFieldDataTypesGroup.All,
            "MIN() возвращает минимальное значение в столбце.",
            "Min({[SetExpression]} [TOTAL] field_name)")]
    MIN = 1,

    /// <summary>
    /// MAX() возвращает максимальное значение в столбце.
    /// </summary>
    [Function(FunctionsGroup.Aggregate, DataSetFieldDataTypesGroup.All,
            "MAX() возвращает максимальное значение в столбце.",
            "Max({[SetExpression]} [TOTAL] field_name)")]
    MAX = 2,

    /// <summary>
    /// AVG() вычисляет среднее значение в столбце.
    /// </summary>
    [Function(FunctionsGroup.Aggregate, DataSetFieldDataTypesGroup.Numeric,
            "AVG() вычисляет среднее значение в столбце.",
            "Avg({[SetExpression]} [TOTAL] field_name)")]
    AVG = 3,

    /// <summary>
    /// SUM() суммирует значения в столбце.
    /// </summary>
    [Function(FunctionsGroup.Aggregate, DataSetFieldDataTypesGroup.NumericAndBoolean,
            "SUM() суммирует значения в столбце.",
            "Sum({[SetExpression]} [TOTAL] field_name)")]
    SUM = 4,

    /// <summary>
    /// COUNT() подсчитывает количество строк, соответствующих условию.
    /// </summary>
    [Function(FunctionsGroup.Aggregate, DataSetFieldDataTypesGroup.All,
            "COUNT() подсчитывает количество строк, соответствующих условию.",
            "Count({[SetExpression]} [TOTAL] field_name)")]
    COUNT = 5,

    /// <summary>
    /// COUNT(DISTINCT()) - та же COUNT(), но без повторений.
    /// </summary>
    [Function(FunctionsGroup.Aggregate, DataSetFieldDataTypesGroup.All,
            "DISTINCT устраняет дубликаты в данных при агрегировании или выборке.",
            "Aggregation(Distinct field_name)")]
    COUNTD = 6,

    /// <summary>
    /// MEDIAN() возвращает квантиль в/в для выборки.
    /// </summary>
    [Function(FunctionsGroup.Aggregate,
        new[] { DataBaseSupport.Clickhouse },
        "MEDIAN() вычисляет медиану диапазона значений в столбце.",
        "Median({[SetExpression]} [TOTAL] field_name)")]
    Median = 7,

    /// <summary>
    /// AGGR() - Значения результирующих вычислений для указанного измерения Аналог вложенных вычислений (вместо доп.шага расчета)
    /// </summary>
    [Function(FunctionsGroup.Aggregate,
        new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
        "AGGR() возвращает массив значений вычислений для указанного измерения (нескольких измерений).",
        "Aggr(inner_aggregation, dimension1, dimension2, ...)")]
    Aggr = 8,

    /// <summary>
    /// Extension. Используется в коде как особый комментарий.
    /// </summary>
    [Function(FunctionsGroup.NonAggregate,
            "DISTINCT устраняет дубликаты в данных при агрегировании или выборке.",
            "Aggregation(Distinct field_name)")]
    DISTINCT = 9,

    /// <summary>
    /// IF() принимает 2-3 параметра: условие; действие, если условие истинно; действие, если условие ложно.
    /// </summary>
    [Function(FunctionsGroup.NonAggregate,
            "IF() принимает 2-3 параметра: условие; действие, если условие истинно; действие, если условие ложно.",
            "If(condition, value_if_true[, value_if_false])")]
    IF = 10,

    /// <summary>
    /// GetSelectedCount() - возвращает количество выделенных значений для указанного поля
    /// </summary>
    [Function(FunctionsGroup.NonAggregate,
            "GETSELECTEDCOUNT() возвращает количество значений, выбранных в фильтре для указанного поля.",
            "GetSelectedCount(field_name)")]
    GetSelectedCount = 11,

    /// <summary>
    /// NULL() возвращает значение NULL.
    /// </summary>
    [Function(FunctionsGroup.NonAggregate,
        new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
        "NULL() возвращает значение NULL.", "Null()")]
    Null = 12,


    /// <summary>
    /// TRUE() возвращает значение TRUE.
    /// </summary>
    [Function(FunctionsGroup.NonAggregate,
        new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
        "TRUE() возвращает значение TRUE.", "True()")]
    True = 13,

    /// <summary>
    /// FALSE() возвращает значение FALSE.
    /// </summary>
    [Function(FunctionsGroup.NonAggregate,
        new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
        "FALSE() возвращает значение FALSE.", "False()")]
    False = 14,

    /// <summary>
    /// GetFieldSelections() - возвращает строку с текущими выборками в поле
    /// </summary>
    [Function(FunctionsGroup.NonAggregate,
            "GETFIELDSELECTION() возвращает строку с текущими выборками в поле.",
            "GetFieldSelections(field_name [, value_sep [, max_values]])")]
    GetFieldSelection = 15,

    /// <summary>
    /// ISNULL() выполняет проверку выражения на NULL.
    /// </summary>
    [Function(FunctionsGroup.NonAggregate,
        new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
        "ISNULL() выполняет проверку выражения на NULL.", "IsNull(expr)")]
    IsNull = 16,

    /// <summary>
    /// CEIL() округляет заданное значение в большую сторону до ближайшего кратного заданного числа, сдвигая его на число смещения, указанное в функции.
    /// </summary>
    [Function(FunctionsGroup.GeneralMathFunctions,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            "CEIL() округляет заданное значение в большую сторону до ближайшего кратного заданного числа, сдвигая его на число смещения, указанное в функции.",
            "Ceil(x[, step[, offset]])")]
    Ceil = 17,

    /// <summary>
    /// FLOOR() округляет значение в меньшую сторону до ближайшего кратного числа, предшествующего целому числу в значении, сдвигая его на величину смещения.
    /// </summary>
    [Function(FunctionsGroup.GeneralMathFunctions,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            "FLOOR() округляет значение в меньшую сторону до ближайшего кратного числа, предшествующего целому числу в значении, сдвигая его на величину смещения.",
            "Floor(x[, step[, offset]])")]
    Floor = 18,

    /// <summary>
    /// ROUND() округляет значение в большую или меньшую сторону до ближайшего целого числа, сдвигая его на величину смещения.
    /// </summary>
    [Function(FunctionsGroup.GeneralMathFunctions,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            "ROUND() округляет значение в большую или меньшую сторону до ближайшего целого числа, сдвигая его на величину смещения.",
            "Round(x[, step[, offset]])")]
    Round = 19,

    /// <summary>
    /// MOD() возвращает неотрицательный остаток целочисленного деления.
    /// </summary>
    [Function(FunctionsGroup.GeneralMathFunctions,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            "MOD() возвращает неотрицательный остаток целочисленного деления.",
            "Mod(integer_number1, integer_number2)")]
    Mod = 20,

    /// <summary>
    /// FABS() возвращает абсолютное значение.
    /// </summary>
    [Function(FunctionsGroup.GeneralMathFunctions,
            new[] { DataBaseSupport.Clickhouse, DataBaseSupport.PostgreSql },
            "FABS() возвращает абсолютное значение.",
            "Fabs(x)")]
    Fabs = 21,
    
    /// <summary>
    /// LEFT() возвращает строку, состоящую из первых (крайних слева) символов входной строки, где число символов определяется вторым аргументом.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "LEFT() возвращает строку, состоящую из первых (крайних слева) символов входной строки, где число символов определяется вторым аргументом.",
            "Left(text, count)")]
    Left = 22,

    /// <summary>
    /// RIGHT() возвращает строку, состоящую из первых (крайних справа) символов входной строки, где число символов определяется вторым аргументом.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "RIGHT() возвращает строку, состоящую из первых (крайних справа) символов входной строки, где число символов определяется вторым аргументом.",
            "Right(text, count)")]
    Right = 23,

    /// <summary>
    /// MID() возвращает часть входной строки, которая начинается с символа, определенного вторым аргументом "start", и возвращает количество символов, определенных третьим аргументом "count".
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "MID() возвращает часть входной строки, которая начинается с символа, определенного вторым аргументом \"start\", и возвращает количество символов, определенных третьим аргументом \"count\".",
            "Mid(text, start[, count])")]
    Mid = 24,

    /// <summary>
    /// LTRIM() возвращает входную строку без начальных пробелов.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "LTRIM() возвращает входную строку без начальных пробелов.",
            "LTrim(text)")]
    LTrim = 25,

    /// <summary>
    /// RTRIM() возвращает входную строку без конечных пробелов.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "RTRIM() возвращает входную строку без конечных пробелов.",
            "RTrim(text)")]
    RTrim = 26,

    /// <summary>
    /// TRIM() возвращает входную строку без начальных и конечных пробелов.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "TRIM() возвращает входную строку без начальных и конечных пробелов.",
            "Trim(text)")]
    Trim = 27,

    /// <summary>
    /// UPPER() преобразует все символы входной строки в верхний регистр для всех буквенных символов в выражении.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "UPPER() преобразует все символы входной строки в верхний регистр для всех буквенных символов в выражении.",
            "Upper(text)")]
    Upper = 28,

    /// <summary>
    /// LOWER() преобразует все символы входной строки в нижний регистр.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "LOWER() преобразует все символы входной строки в нижний регистр.",
            "Lower(text)")]
    Lower = 29,

    /// <summary>
    /// CAPITALIZE() возвращает строку, в которой все слова начинаются с заглавной буквы.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "CAPITALIZE() возвращает строку, в которой все слова начинаются с заглавной буквы.",
            "Capitalize(text)")]
    Capitalize = 30,

    /// <summary>
    /// LEN() возвращает длину входной строки.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "LEN() возвращает длину входной строки.",
            "Len(text)")]
    Len = 31,

    /// <summary>
    /// REPLACE() ищет в строке все совпадения с указанным фрагментом (подстрокой) и заменяет каждое из них на другой фрагмент (подстроку), затем возвращает строку.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "REPLACE() ищет в строке все совпадения с указанным фрагментом (подстрокой) и заменяет каждое из них на другой фрагмент (подстроку), затем возвращает строку.",
            "Replace(text, from_str, to_str)")]
    Replace = 32,

    /// <summary>
    /// SUBFIELD() извлекает компоненты подстроки из поля родительской строки, где поля исходной записи состоят из двух или более частей, разделённых знаком-разделителем.
    /// </summary>
    [Function(FunctionsGroup.GeneralStringFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "SUBFIELD() извлекает компоненты подстроки из поля родительской строки, где поля исходной записи состоят из двух или более частей, разделённых знаком-разделителем.",
            "SubField(text, delimiter[, field_no])")]
    Subfield = 33,

    /// <summary>
    /// Преобразует формат выражения в значение даты, используя формат, указанный в строке форматирования.
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Преобразует формат выражения в значение даты, используя формат, указанный в строке форматирования.",
            "Date(number[, format])\\Date(datetime[, format])")]
    Date = 34,

    /// <summary>
    /// Возвращает текущую дату.
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Возвращает текущую дату.",
            "Today()")]
    Today = 35,

    /// <summary>
    /// Возвращает дату через n месяцев после даты начала startdate или, если n отрицательное, — дату за n месяцев до startdate
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Возвращает дату через n месяцев после даты начала startdate или, если n отрицательное, — дату за n месяцев до startdate.",
            "AddMonths(startdate, n [, mode])")]
    AddMonths = 36,

    /// <summary>
    /// Возвращает дату через n лет после даты начала startdate или, если n отрицательное, — дату за n лет до startdate
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Возвращает дату через n лет после даты начала startdate или, если n отрицательное, — дату за n лет до startdate.",
            "AddYears(startdate, n)")]
    AddYears = 37,

    /// <summary>
    /// Позволяет управлять интервалами периодов. Number - в виде положительного целого числа. В аргументе возможно использовать переменную.
    /// Поддерживаемые типы интервалов: SECOND, MINUTE, HOUR, DAY, WEEK, MONTH, QUARTER, YEAR.
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Позволяет управлять интервалами периодов. Number - в виде положительного целого числа. В аргументе возможно использовать переменную. Поддерживаемые типы интервалов: SECOND, MINUTE, HOUR, DAY, WEEK, MONTH, QUARTER, YEAR.",
            "INTERVAL number typeInterval", isSqlRequest: false)]
    Interval = 38,

    /// <summary>
    /// Dозвращает дату, рассчитанную в формате год YYYY, месяц MM и день DD в формате локали, по умолчанию.
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Dозвращает дату, рассчитанную в формате год YYYY, месяц MM и день DD в формате локали, по умолчанию.",
            "MakeDate(YYYY [ , MM [ , DD ] ])")]
    MakeDate = 39,

    /// <summary>
    /// Функция определяет, на какой квартал приходится date. Затем она возвращает метку времени в формате даты для первой миллисекунды первого месяца этого квартала. 
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Функция определяет, на какой квартал приходится date. Затем она возвращает метку времени в формате даты для первой миллисекунды первого месяца этого квартала.",
            "QuarterStart(date[, period_no[, first_month_of_year]])")]
    QuarterStart = 40,

    /// <summary>
    /// Функция quarterend() определяет, на какой квартал приходится дата. Затем она возвращает метку времени в формате даты для последней миллисекунды последнего месяца этого квартала. 
    /// По умолчанию первым месяцем года является январь. Однако также можно изменить первый месяц, используя аргумент first_month_of_year в функции quarterend().
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Функция quarterend() определяет, на какой квартал приходится дата. Затем она возвращает метку времени в формате даты для последней миллисекунды последнего месяца этого квартала. По умолчанию первым месяцем года является январь. Однако также можно изменить первый месяц, используя аргумент first_month_of_year в функции quarterend().",
            "QuarterEnd(date[, period_no[, first_month_of_year]])")]
    QuarterEnd = 41,


    /// <summary>
    /// Определяет, на какой год приходится дата. Затем она возвращает метку времени в формате даты для первой миллисекунды этого года. 
    /// По умолчанию первым месяцем года является январь. Однако первый месяц можно изменить, используя аргумент first_month_of_year в функции yearstart().
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Определяет, на какой год приходится дата. Затем она возвращает метку времени в формате даты для первой миллисекунды этого года. По умолчанию первым месяцем года является январь. Однако первый месяц можно изменить, используя аргумент first_month_of_year в функции yearstart().",
            "YearStart(date[, period_no[, first_month_of_year]])")]
    YearStart = 42,

    /// <summary>
    /// Определяет, на какой год приходится дата. Затем она возвращает метку времени в формате даты для последней миллисекунды этого года. 
    /// По умолчанию первым месяцем года является январь. Однако также можно изменить первый месяц, используя аргумент first_month_of_year в функции yearend().
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Определяет, на какой год приходится дата. Затем она возвращает метку времени в формате даты для последней миллисекунды этого года. По умолчанию первым месяцем года является январь. Однако также можно изменить первый месяц, используя аргумент first_month_of_year в функции yearend().",
            "YearEnd(date[, period_no[, first_month_of_year]])")]
    YearEnd = 43,

    /// <summary>
    /// возвращает значение, соответствующее метке времени, включающей первую миллисекунду первого дня месяца, содержащего значение, указанное в поле date.
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Возвращает значение, соответствующее метке времени, включающей первую миллисекунду первого дня месяца, содержащего значение, указанное в поле date.",
            "MonthStart(date[, period_no])")]
    MonthStart = 44,

    /// <summary>
    /// возвращает значение, соответствующее метке времени последней миллисекунды месяца, содержащего значение, указанное в поле date.
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Возвращает значение, соответствующее метке времени последней миллисекунды месяца, содержащего значение, указанное в поле date.",
            "MonthEnd(date[, period_no])")]
    MonthEnd = 45,

    /// <summary>
    /// Возвращает метку текущего времени.
    /// </summary>
    [Function(FunctionsGroup.GeneralDateFunctions,
            new[] { DataBaseSupport.Clickhouse },
            "Возвращает метку текущего времени.",
            "Now()")]
    Now = 46,

    /// <summary>
    /// Возвращает агрегированное объединение строк всех значений выражения, оцениваемого по каждому измерению (WHERE)
    /// </summary>
    [Function(FunctionsGroup.Aggregate,
            new[] { DataBaseSupport.Clickhouse },
            "Возвращает агрегированное объединение строк всех значений выражения, оцениваемого по каждому измерению",
            "Concat({[SetExpression]} [DISTINCT] [TOTAL] field_name[, delimiter[, sort_weight]])")]
    Concat = 47
}

/// <summary>
/// The byte base caps group numbers at 255. Groups after No are numbered by position: Aggregate is
/// 1, GeneralMathFunctions 2, GeneralStringFunctions 3, GeneralDateFunctions 4 and NonAggregate 5.
/// Inserting a group anywhere but the end renumbers every group after it. That includes
/// NonAggregate, which sits last even though FunctionType uses it for early members such as
/// DISTINCT and IF.
/// </summary>
public enum FunctionsGroup : byte
{
    /// <summary>
    /// Among the shown members only FunctionType.No uses this group; No is also the value of an
    /// unset group field.
    /// </summary>
    No = 0,
    Aggregate,
    GeneralMathFunctions,
    GeneralStringFunctions,
    GeneralDateFunctions,
    NonAggregate
}
