/*
 * Turns generic query operations into ClickHouse SQL text on top of the shared SQL builder. Each
 * string function maps to its UTF-8 aware variant. Casts go to Nullable(String), and IF, NULL
 * ordering and UNION map to ClickHouse forms. For inserts, raw text cells are rewritten in place
 * into typed ClickHouse literals according to each column's declared type. Time values become
 * DateTimes anchored to the fixed day 1970-01-02, both in literals and in inserted values.
 */
using ClickHouse.Client.Numerics;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using System.Globalization;
using System.Text;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public sealed class ClickHouseExpressionBuilder : SqlExpressionBuilder, ICaseInsensitiveLikeOperationProvider, IConvertableToString
{
    public Expr Field(string schema, string fieldName) => this.Expr(Field(schema) + '.' + Field(fieldName));

    public Expr ILike(Expr left, Expr right) => this.Expr($"{left} ILIKE {right}");

    public Expr NotILike(Expr left, Expr right) => this.Expr($"{left} NOT ILIKE {right}");

    public Expr ToString(Expr expr) => this.Expr($"toString({expr})");

    public Expr Coalesce(Expr expr, Expr other) => this.Expr($"COALESCE({expr}, {other})");

    /// <summary>
    /// The format string is placed inside single quotes without escaping, so it must not itself
    /// contain a quote.
    /// </summary>
    public Expr DateToStringFormated(Expr expr, string format) => this.Expr($"formatDateTime({expr}, '{format}')");

    /// <summary>
    /// A time-of-day is stored as a DateTime on the fixed day 1970-01-02, matching the anchor that
    /// ParseTimeValue uses for inserted values.
    /// </summary>
    public override Expr Time(TimeOnly value) => this.Expr($"'1970-01-02T{value:HH:mm:ss}'");

    public Expr ConvertToString(Expr expr) => ToString(expr);

    public override Expr CastToString(string argument, bool needAlias = false)
    {
        string alias = needAlias ? SQLKeyword.AS.AddWhiteSpaces() + argument : string.Empty;
        // Casting to Nullable(String) rather than String lets NULL inputs pass through the cast as
        // NULL.
        return this.Expr($"{SQLKeyword.CAST}({argument}, 'Nullable(String)'){alias}");
    }

    /// <summary>
    /// Wrapping in toString lets non-string columns, such as numbers, be upper-cased as text.
    /// </summary>
    public override Expr Uppercase(string input) => this.Expr("upperUTF8(toString(" + input + "))");

    public override Expr Lowercase(string input) => this.Expr("lowerUTF8(toString(" + input + "))");

    public override Expr Left(string input, string count) => this.Expr($"leftUTF8({input}, {count})");

    public override Expr Right(string input, string count) => this.Expr($"rightUTF8({input}, {count})");

    public override Expr Substring(string input, string start, string? length = null) => this.Expr($"substringUTF8({input}, {start}{(length is not null ? ", " + length : string.Empty)})");

    public override Expr Replace(string input, string oldValue, string newValue) => this.Expr($"REPLACE(toStringCutToZero({input}), {oldValue}, {newValue})");

    public override Expr Length(string input) => this.Expr("lengthUTF8(" + input + ")");

    public override Expr Reverse(string input) => this.Expr("reverseUTF8(" + input + ")");

    public override Expr Position(string str, string substr) => this.Expr($"positionUTF8({str}, {substr})");

    /// <summary>
    /// A ClickHouseDecimal is converted with the invariant culture. Any other value must be a boxed
    /// double, or the unboxing cast throws InvalidCastException.
    /// </summary>
    public string CastToDoubleRepresentation(object value)
    {
        double doubleValue = value is ClickHouseDecimal clickHouseDecimal
            ? clickHouseDecimal.ToDouble(CultureInfo.InvariantCulture)
            : (double)value;

        return doubleValue.GetDoubleValueStringRepresentation();
    }

    /// <summary>
    /// Only String columns are wrapped in the nullable string cast. Columns of every other type are
    /// returned unchanged.
    /// </summary>
    public override string GetCastedToNullableColumnName(string argument, DataSetFieldDataType type)
    {
        string columnName = type == DataSetFieldDataType.String
            ? (string)CastToString(argument)
            : argument;

        return columnName;
    }

    /// <summary>
    /// Rewrites values in place, pairing each value with fieldData at the same index, so fieldData
    /// needs at least values.Count entries. A copy of the rewritten list is returned.
    /// </summary>
    public override List<string> GetPreparedInsertExpressionValues(List<QueryFieldData> fieldData, IList<string> values)
    {
        for (int j = 0; j < values.Count; j++)
        {
            var currentType = fieldData[j].DataType;

            // A null or empty cell becomes the SQL literal null, whatever the column type.
            if (string.IsNullOrEmpty(values[j]))
                values[j] = "null";

            else
                values[j] = currentType switch
                {
                    DataSetFieldDataType.String =>
                        $"'{values[j].Replace("'", "''").Replace("\\", "\\\\")}'",
                    DataSetFieldDataType.Numeric =>
                        long.TryParse(values[j].Replace(" ", ""), values[j].GetDoubleCultureInfo(), out long intValue)
                        ? intValue.ToString(CultureInfo.InvariantCulture) : "null",
                    DataSetFieldDataType.Decimal =>
                        decimal.TryParse(values[j], values[j].GetDoubleCultureInfo(), out decimal decimalValue) ?
                        values[j].Replace(",", ".") : "null",
                    DataSetFieldDataType.DateTime =>
                        System.DateTime.TryParse(values[j], null, DateTimeStyles.AdjustToUniversal, out System.DateTime dtimeValue)
                            ? $"toDateTime('{dtimeValue:s}')" : "null",
                    DataSetFieldDataType.Date =>
                        System.DateTime.TryParse(values[j], null, DateTimeStyles.AdjustToUniversal, out System.DateTime dateValue)
                            ? $"toDate('{dateValue:s}')" : "null",
                    DataSetFieldDataType.Time => ParseTimeValue(values[j]),
                    _ => values[j],
                };
        }

        return values.ToList();
    }

    /// <summary>
    /// Tries, in order, the invariant culture, then each supported culture, then a fixed list of
    /// exact 24-hour and 12-hour formats prefixed with the anchor date. The first success wins. For
    /// example, "14:30" yields toDateTime(toTime(toDateTime('1970-01-02 14:30:00'))). Text that
    /// matches none of these becomes null.
    /// </summary>
    private static string ParseTimeValue(string timeValue)
    {
        if (string.IsNullOrWhiteSpace(timeValue))
            return "null";

        if (TimeOnly.TryParse(timeValue, CultureInfo.InvariantCulture, out var timeWithCulture))
            return $"toDateTime(toTime(toDateTime('1970-01-02 {timeWithCulture:HH:mm:ss}')))";

        foreach (var culture in Constants.SUPPORTED_CULTURES)
            if (TimeOnly.TryParse(timeValue, culture, DateTimeStyles.None, out var time))
                return $"toDateTime(toTime(toDateTime('1970-01-02 {time:HH:mm:ss}')))";

        string[] exactFormats = { "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss", "h:mm tt", "hh:mm tt" };

        if (System.DateTime.TryParseExact("1970-01-02 " + timeValue, exactFormats.Select(timeFormat => "yyyy-MM-dd " + timeFormat).ToArray(), CultureInfo.InvariantCulture, DateTimeStyles.None, out System.DateTime dtimeValue))
            return $"toDateTime(toTime(toDateTime('{dtimeValue:yyyy-MM-dd HH:mm:ss}')))";

        return "null";
    }

    /// <summary>
    /// multiIf returns the replacement when the column is empty or NULL, and the column otherwise,
    /// aliased back to the column's own name. The replacement's quotes and backslashes are doubled,
    /// and a null replacement becomes ''.
    /// </summary>
    public string GetSelectReplaceEmptyOrNullString(string columnName, string newValue)
    {
        string? escapedValue = newValue?.Replace("'", "''").Replace("\\", "\\\\");
        return $"multiIf(empty({columnName}), '{escapedValue}', isNull({columnName}), '{escapedValue}', {columnName}) AS {columnName}";
    }

    /// <summary>
    /// The Start*Function members return only a function name and its opening parenthesis, leaving
    /// the arguments and the closing parenthesis to the caller.
    /// </summary>
    public override string StartLeftFunction() => "leftUTF8(";

    public override string StartRightFunction() => "rightUTF8(";

    public override string StartMidFunction() => "substringUTF8(";

    public override string StartLtrimFunction() => "ltrim(";

    public override string StartRtrimFunction() => "rtrim(";

    public override string StartTrimFunction() => "trim(";

    public override string StartUpperFunction() => "upperUTF8(";

    public override string StartLowerFunction() => "lowerUTF8(";

    public override string StartCapitalizeFunction() => "initcapUTF8(";

    public override string StartLenFunction() => "lengthUTF8(";

    public override string StartReplaceFunction() => "replaceAll(";

    public override string StartSubfieldFunction() => "splitByString(";

    public override string GetReplaceFunctionRepresentation(string input, string oldValue, string newValue) => $"REPLACE(toStringCutToZero({input}), {oldValue}, {newValue})";

    public override string GetUpperFunctionRepresentation(string input) => "upperUTF8(toString(" + input + "))";

    public override string GetLowerFunctionRepresentation(string input) => "lowerUTF8(toString(" + input + "))";

    public override string GetLeftFunctionRepresentation(string input, string count) => $"leftUTF8({input}, {count})";

    public override string GetRightFunctionRepresentation(string input, string count) => $"rightUTF8({input}, {count})";

    public override string GetSubstringFunctionRepresentation(string input, string start, string? length = null) => $"substringUTF8({input}, {start}{(length is not null ? ", " + length : string.Empty)})";

    protected override string GetLengthFunctionRepresentation(string input) => "lengthUTF8(" + input + ")";

    public override string GetReverseFunctionRepresentation(string input) => "reverseUTF8(" + input + ")";

    /// <summary>
    /// Only UnionType.distinct yields UNION DISTINCT. A null or any other value yields UNION ALL.
    /// </summary>
    public override string GetUnionTransformation(UnionType? unionType) => unionType is UnionType.distinct ? "UNION DISTINCT" : "UNION ALL";

    /// <summary>
    /// IfStart, IfThen, IfElse and IfEnd compose ClickHouse's if function, so a condition c with
    /// branches a and b renders as if(c, a, b).
    /// </summary>
    public override string IfStart() => "if(";
    public override string IfThen() => ",";
    /// <summary>
    /// Ascending sorts put NULLs first, and every other sort type puts them last.
    /// </summary>
    protected override string GetSortNullsPart(ConfigSortType sortType) => sortType == ConfigSortType.Asc ? "NULLS FIRST" : "NULLS LAST";

    /// <summary>
    /// The sentinel is built from the input text itself, so x gives COALESCE(x, 'x__NULL') &lt;&gt;
    /// 'x__NULL'. A stored value equal to that sentinel is also treated as null.
    /// </summary>
    public override string GetIsNotNullPart(string input)
    {
        string nullString = "'" + input + "__NULL'";
        return $"{SQLKeyword.COALESCE}({input}, {nullString}) <> {nullString}";
    }

    protected override string OrIsNull() => " Or ";

    protected override string AndIsNull() => " And ";

    public override string IfElse() => ",";

    public override string IfEnd() => ")";

    /// <summary>
    /// Only backslashes are doubled; quotes are left as they are. Null or empty input is wrapped
    /// unchanged. The buffer is sized for the worst case, in which every character is a backslash.
    /// </summary>
    public override Expr EscapeString(string input)
    {
        if (string.IsNullOrEmpty(input))
            return this.Expr(input);

        var escapedString = new StringBuilder(input.Length * 2);
        foreach (char c in input)
        {
            if (c == '\\')
                escapedString.Append("\\\\");
            else
                escapedString.Append(c);
        }
        return this.Expr(escapedString.ToString());
    }
}
