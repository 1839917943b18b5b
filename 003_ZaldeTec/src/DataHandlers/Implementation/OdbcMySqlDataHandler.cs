using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.Implementation.ODBC;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.Implementation;

/// <summary>
/// Функциональные возможности обработчика данных для DBMS MySQL источников данных через ODBC.
/// </summary>
public sealed class OdbcMySqlDataHandler : OdbcDataHandler
{
    #region OdbcDataHandler/Public

    /// <summary>
    /// Тип обработчика данных.
    /// </summary>
    public override DataSourceType Type => DataSourceType.OdbcMySql;

    /// <summary>
    /// Наименование DBMS для ODBC-подключения.
    /// </summary>
    public override string DbmsName => GetOdbcDbmsName("MySQL");

    /// <summary>
    /// Значение лимита для максимально возможного количества колонок.
    /// </summary>
    protected override int MaxNumberOfColumns => 1017;

    /// <summary>
    /// Маркер необходимости минимизации использования CTE в запросах к Базам Данных под текущим обработчиком.
    /// </summary>
    public override bool DoNotUseCtes => true;

    /// <summary>
    /// Получить запрос для получения древовидной схемы.
    /// </summary>
    protected override string GetSchemaTreeQuery()
        => FileResources.mySQLschemaTreeQuery;

    /// <summary>
    /// Создать раздел LIMIT-OFFSET на основании входящих параметров.
    /// </summary>
    public override string ConstructLimitOffsetPart(int? limit, int? offset, ReadOnlyQuery query)
        => $"{"LIMIT"} {offset ?? 0}, {limit ?? 5000}";

    /// <summary>
    /// Серверный символ кавычек для квотирования объектов.
    /// </summary>
    public override char QuoteSymbol => '`';

    /// <summary>
    /// Выполнить кастинг-преобразование аргумента в выражение/тип строкового значения для соотвествующей DBMS.
    /// </summary>
    /// <param name="argument">Выражение или наименование колонки</param>
    /// <param name="needAlias">Необходимость тождественного (с выражением или колонкой) псевдонима (алиас) для колонки.</param>
    public override string GetCastToStringRepresentation(string argument, bool needAlias = false)
    {
        // Example: argument col gives CONVERT(col, CHAR), or CONVERT(col, CHAR) AS col when an
        // alias is requested.
        var expression = "CONVERT(" + argument + ", CHAR)";
        if (needAlias)
        {
            // The alias repeats the argument text, so the result column keeps the name of the
            // source column.
            expression = expression + " AS " + argument;
        }
        return expression;
    }

    #endregion

    #region OdbcDataHandler/Protected

    /// <summary>
    /// Выполнить расщепление значения в колонке по символу/последовательности видимых символов и создать новую колонку по выбранной позиции расщепленного значения.
    /// </summary>
    public override string SplitNewColumn(string delimiter, string splitFieldAlias, string newFieldAlias, int position)
    {
        // Backslashes are doubled because MySQL string literals treat them as escapes, and single
        // quotes are doubled to stay inside the literal. A null delimiter is interpolated as an
        // empty literal ''.
        var escapedDelimiter = delimiter?.Replace("\\", "\\\\").Replace("'", "''");
        // The inner call keeps everything before the position-th delimiter. The outer call with -1
        // then takes the last piece, giving the 1-based element. Example: "a,b,c" with position 2
        // gives "a,b", then "b". A position beyond the element count yields the last element.
        var splitColumnPart = $"SUBSTRING_INDEX({QuoteIdentifier(splitFieldAlias)}, '{escapedDelimiter}', {position})"; // Функция SUBSTRING_INDEX в MySQL всегда возвращает substring (является позиционно-символьной функцией).
        var newColumnPart =
            $"SUBSTRING_INDEX({splitColumnPart}, '{escapedDelimiter}', -1) {"AS"} {QuoteIdentifier(newFieldAlias)}";
        return newColumnPart;
    }

    /// <summary>
    /// Метод форматирования строки запроса, чтобы избежать синтаксических ошибок в dataset запросе.
    /// </summary>
    protected override string FormatQuery(string query)
        => query.Replace("\"", "`")
            ; // Replacing the server quote symbol with symbol, supported by MySQL ODBC driver

    #endregion
}
