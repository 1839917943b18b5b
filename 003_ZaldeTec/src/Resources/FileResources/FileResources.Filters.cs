using System.Text;

namespace ZaldeTec.Resources.FileResources;

/// <remarks>
/// Filter catalogues. <see cref="filterTypes"/> lists the filter types the client offers per
/// field kind (FilterTypes JSON: name = FilterType member, title, input = what the user enters:
/// text, list, range or none). The filter patterns give, per lower-cased FilterType name, the SQL
/// that follows the field (OdbcDataHandler.GetFilterExpression): valueCount "none" uses no value,
/// "single" the first value as {0}, "multiple" all values joined as {0}, "title" the field itself
/// as {0}, anything else the values as {0}, {1}, ... Text values of like..notends arrive escaped
/// but unquoted; all later types get quoted values.
/// </remarks>
public static partial class FileResources
{
    public static byte[] filterTypes => Encoding.UTF8.GetBytes("""
        {
          "string": [
            { "name": "like", "title": "Содержит", "input": "text" },
            { "name": "notlike", "title": "Не содержит", "input": "text" },
            { "name": "starts", "title": "Начинается с", "input": "text" },
            { "name": "notstarts", "title": "Не начинается с", "input": "text" },
            { "name": "ends", "title": "Заканчивается на", "input": "text" },
            { "name": "notends", "title": "Не заканчивается на", "input": "text" },
            { "name": "in", "title": "Равно одному из", "input": "list" },
            { "name": "notin", "title": "Не равно ни одному из", "input": "list" },
            { "name": "eq", "title": "Равно", "input": "text" },
            { "name": "neq", "title": "Не равно", "input": "text" },
            { "name": "isnull", "title": "Пусто", "input": "none" },
            { "name": "notnull", "title": "Не пусто", "input": "none" }
          ],
          "numeric": [
            { "name": "eq", "title": "Равно", "input": "text" },
            { "name": "neq", "title": "Не равно", "input": "text" },
            { "name": "gt", "title": "Больше", "input": "text" },
            { "name": "gteq", "title": "Больше или равно", "input": "text" },
            { "name": "lt", "title": "Меньше", "input": "text" },
            { "name": "lteq", "title": "Меньше или равно", "input": "text" },
            { "name": "between", "title": "Между", "input": "range" },
            { "name": "in", "title": "Равно одному из", "input": "list" },
            { "name": "notin", "title": "Не равно ни одному из", "input": "list" },
            { "name": "isnull", "title": "Пусто", "input": "none" },
            { "name": "notnull", "title": "Не пусто", "input": "none" }
          ],
          "datetime": [
            { "name": "eq", "title": "Равно", "input": "text" },
            { "name": "neq", "title": "Не равно", "input": "text" },
            { "name": "gt", "title": "Позже", "input": "text" },
            { "name": "gteq", "title": "Не раньше", "input": "text" },
            { "name": "lt", "title": "Раньше", "input": "text" },
            { "name": "lteq", "title": "Не позже", "input": "text" },
            { "name": "between", "title": "Между", "input": "range" },
            { "name": "isnull", "title": "Пусто", "input": "none" },
            { "name": "notnull", "title": "Не пусто", "input": "none" }
          ],
          "boolean": [
            { "name": "eq", "title": "Равно", "input": "list" },
            { "name": "neq", "title": "Не равно", "input": "list" },
            { "name": "isnull", "title": "Пусто", "input": "none" },
            { "name": "notnull", "title": "Не пусто", "input": "none" }
          ]
        }
        """);

    public static byte[] odbcSQLfilterTypePatterns => Encoding.UTF8.GetBytes(FilterTypePatterns(""));

    /// <summary>
    /// As the ODBC patterns, with Unicode (N'...') literals for the text searches.
    /// </summary>
    public static byte[] msSQLfilterTypePatterns => Encoding.UTF8.GetBytes(FilterTypePatterns("N"));

    private static string FilterTypePatterns(string literalPrefix) => """
        {
          "like": { "valueCount": "single", "pattern": "LIKE {p}'%{0}%'" },
          "notlike": { "valueCount": "single", "pattern": "NOT LIKE {p}'%{0}%'" },
          "starts": { "valueCount": "single", "pattern": "LIKE {p}'{0}%'" },
          "notstarts": { "valueCount": "single", "pattern": "NOT LIKE {p}'{0}%'" },
          "ends": { "valueCount": "single", "pattern": "LIKE {p}'%{0}'" },
          "notends": { "valueCount": "single", "pattern": "NOT LIKE {p}'%{0}'" },
          "in": { "valueCount": "multiple", "pattern": "IN ({0})" },
          "regularclauses": { "valueCount": "multiple", "pattern": "IN ({0})" },
          "notin": { "valueCount": "multiple", "pattern": "NOT IN ({0})" },
          "isnull": { "valueCount": "none", "pattern": "IS NULL" },
          "notnull": { "valueCount": "none", "pattern": "IS NOT NULL" },
          "notnullstrict": { "valueCount": "title", "pattern": "IS NOT NULL AND {0} <> ''" },
          "eq": { "valueCount": "single", "pattern": "= {0}" },
          "neq": { "valueCount": "single", "pattern": "<> {0}" },
          "gt": { "valueCount": "single", "pattern": "> {0}" },
          "gteq": { "valueCount": "single", "pattern": ">= {0}" },
          "lt": { "valueCount": "single", "pattern": "< {0}" },
          "lteq": { "valueCount": "single", "pattern": "<= {0}" },
          "between": { "valueCount": "pair", "pattern": "BETWEEN {0} AND {1}" }
        }
        """.Replace("{p}", literalPrefix);
}
