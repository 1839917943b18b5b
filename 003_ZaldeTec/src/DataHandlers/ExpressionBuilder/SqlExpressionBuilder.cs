/*
 * Builds SQL text fragments for a generic dialect and is the base that each database-specific
 * builder overrides. Operands arrive already rendered and are interpolated verbatim; escaping
 * happens in String and in identifier quoting. Identifier quoting depends on the virtual
 * QuoteSymbol, which Field, QuoteIdentifier and UnquoteIdentifier all read. The common-type cast,
 * pivot category and concat helpers call the virtual CastToString, which throws here, so they work
 * only where a subclass supplies it.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSet;
using DataSetField = ZaldeTec.Database.Entities.DataSetField;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public class SqlExpressionBuilder :
    ISqlBasicOperationsProvider,
    IBetweenOperationProvider,
    IOrderOperationProvider,
    INullCheckProvider,
    ILikeOperationProvider,
    ILogicOperationsExpressionProvider,
    IContainsInOperationsExpressionProvider,
    IBasicDataTypesExpressionBuilder,
    IFieldProvider,
    IEqualOperationProvider,
    IAggregationFunctionsExpressionProvider,
    IStringFunctionsExpressionProvider
{
    /// <summary>
    /// Default identifier quote; the MySQL ODBC builder switches it to a backtick.
    /// </summary>
    public virtual char QuoteSymbol => '\"';

    protected Expr Expr(string value) => new(value);

    public virtual Expr Number(double value)
    {
        // A custom separator keeps the decimal point as '.' under any thread culture, so 1.5
        // renders as 1.5 and never as 1,5.
        return Expr(value.ToString(new System.Globalization.NumberFormatInfo() { NumberDecimalSeparator = "." }));
    }

    public Expr Tuple(IEnumerable<Expr> exprs)
    {
        return Expr($"({string.Join(", ", exprs.Select(x => x.ToString()))})");
    }

    public virtual Expr String(string value)
    {
        // Single quotes are doubled, so O'Brien becomes 'O''Brien'. A null value yields the empty
        // literal ''.
        return Expr($"\'{value?.Replace("'", "''")}\'");
    }

    public virtual Expr Boolean(bool value)
    {
        return Expr($"{(value ? "TRUE" : "FALSE")}");
    }

    public virtual Expr DateTime(DateTime value)
    {
        return String($"{value:yyyy-MM-dd HH:mm:ss}");
    }

    public virtual Expr Date(DateOnly value)
    {
        return String($"{value:yyyy-MM-dd}");
    }

    public virtual Expr Time(TimeOnly value)
    {
        // The formatted time holds only digits and colons, so it is quoted directly without going
        // through String.
        return Expr($"'{value:HH:mm:ss}'");
    }

    public Expr Field(string fieldName)
    {
        return Expr(QuoteName(fieldName));
    }

    /// <summary>
    /// A name is returned untouched when it is already wrapped in the quote symbol and every inner
    /// quote is doubled. Otherwise it is wrapped and its inner quotes are doubled. With the double
    /// quote, "id" stays as is, a"b becomes "a""b", and "a"b" has a lone inner quote, so it becomes
    /// """a""b""".
    /// </summary>
    private string QuoteName(string name)
    {
        string quote = QuoteSymbol.ToString();

        if (name.Length >= 2 && name.StartsWith(QuoteSymbol) && name.EndsWith(QuoteSymbol) &&
            !name[1..^1].Replace(quote + quote, string.Empty).Contains(QuoteSymbol))
        {
            return name;
        }

        return quote + name.Replace(quote, quote + quote) + quote;
    }

    public Expr Null() => Expr("null");

    public Expr Equal(Expr left, Expr right) => Expr($"{left} = {right}");

    public Expr IsNull(Expr expr) => Expr($"{expr} IS NULL");
    public Expr IsNotNull(Expr expr) => Expr($"{expr} IS NOT NULL");

    public Expr Like(Expr left, Expr right) => Expr($"{left} LIKE {right}");

    public Expr NotLike(Expr left, Expr right) => Expr($"{left} NOT LIKE {right}");

    public Expr In(Expr left, Expr right) => Expr($"{left} IN {right}");
    public Expr NotIn(Expr left, Expr right) => Expr($"{left} NOT IN {right}");

    public Expr Between(Expr left, Expr from, Expr to)
    {
        return Expr($"{left} BETWEEN {from} AND {to}");
    }

    public Expr Or(Expr left, Expr right)
    {
        // Results of Or, And and Not can be fed back in as operands; each side goes through
        // AddBrackets before the two are joined.
        return Expr($"{QueryConstructionHelper.AddBrackets(left)} OR " +
                    $"{QueryConstructionHelper.AddBrackets(right)}");
    }

    public Expr And(Expr left, Expr right)
    {
        return Expr($"{QueryConstructionHelper.AddBrackets(left)} AND " +
                    $"{QueryConstructionHelper.AddBrackets(right)}");
    }

    public Expr Not(Expr expr)
    {
        return Expr($"NOT {QueryConstructionHelper.AddBrackets(expr)}");
    }

    public Expr GreaterThen(Expr left, Expr right) => Expr($"{left} > {right}");
    public Expr LessThen(Expr left, Expr right) => Expr($"{left} < {right}");
    public Expr GreaterEqualThen(Expr left, Expr right) => Expr($"{left} >= {right}");
    public Expr LessEqualThen(Expr left, Expr right) => Expr($"{left} <= {right}");
    public Expr NotEqual(Expr left, Expr right) => Expr($"{left} <> {right}");

    public virtual Expr CastToString(string argument, bool needAlias = false)
    {
        throw new NotImplementedException();
    }

    public virtual Expr Uppercase(string input) => Expr("UPPER(" + input + ")");
    public virtual Expr Lowercase(string input) => Expr("LOWER(" + input + ")");
    public virtual Expr Left(string input, string count) => Expr($"LEFT({input}, {count})");
    public virtual Expr Right(string input, string count) => Expr($"RIGHT({input}, {count})");
    public virtual Expr Substring(string input, string start, string? length = null) => Expr($"SUBSTRING({input}, {start}{(length != null ? ", " + length : string.Empty)})");
    public virtual Expr Replace(string input, string oldValue, string newValue) => Expr($"REPLACE({input}, {oldValue}, {newValue})");
    public virtual Expr Length(string input) => Expr("LENGTH(" + input + ")");
    public virtual Expr Concat(params string[] values) => Expr("CONCAT(" + string.Join(", ", values) + ")");
    public virtual Expr Reverse(string input) => Expr("REVERSE(" + input + ")");
    public virtual Expr Position(string str, string substr) => Expr($"POSITION({substr} IN {str})");
    public virtual Expr ToUnicodeString(string argument) => Expr(argument);

    public Expr Min(string argument) => Expr($"MIN({argument})");
    public Expr Max(string argument) => Expr($"MAX({argument})");
    /// <summary>
    /// Virtual so that dialects without boolean MIN and MAX can wrap the argument, as the
    /// PostgreSQL builder does.
    /// </summary>
    public virtual Expr MinBool(string argument) => Min(argument);
    public virtual Expr MaxBool(string argument) => Max(argument);
    public Expr Avg(string argument) => Expr($"AVG({argument})");

    public Expr Sum(string argument) => Expr($"SUM({argument})");

    public Expr Count(string argument) => Expr($"COUNT({argument})");

    public Expr CountD(string argument) => Expr($"COUNT(DISTINCT({argument}))");

    /// <summary>
    /// Throws ArgumentException for a null or empty alias. Otherwise it yields AS followed by the
    /// quoted alias, so total gives AS "total".
    /// </summary>
    private Expr AliasWithAsKeyword(string? alias)
    {
        ArgumentException.ThrowIfNullOrEmpty(alias);

        return Expr($"AS{QueryConstructionHelper.AddLeftWhiteSpace(Field(alias))}");
    }

    public virtual Expr SelectElementAlias(string? alias)
    {
        return AliasWithAsKeyword(alias);
    }

    public virtual Expr SubQueryAlias(string? alias)
    {
        return AliasWithAsKeyword(alias);
    }

    public virtual Expr SubQuery(string? query, string? alias)
    {
        // A null or empty query gives an empty Expr. Otherwise the bracketed query is followed by
        // SubQueryAlias, which throws when the alias is missing.
        return string.IsNullOrEmpty(query)
            ? Expr(string.Empty)
            : Expr($"{QueryConstructionHelper.AddBrackets(Expr(query))}{QueryConstructionHelper.AddLeftWhiteSpace(SubQueryAlias(alias))}");
    }

    public Expr Cte(string alias, string query)
    {
        // The CTE name is quoted like a field, giving for example "recent" AS (SELECT ...).
        return Expr($@"{Field(alias)} AS ({query})");
    }

    public Expr GetSelectAllQuery(string tableName)
    {
        return Expr($"SELECT * FROM {Field(tableName)}");
    }

    /// <summary>
    /// Strips exactly one quote symbol from each end, and only when both are present. Doubled
    /// quotes inside are left alone, so "a""b" becomes a""b.
    /// </summary>
    public virtual string UnquoteIdentifier(string identifier)
    {
        if (!identifier.StartsWith(QuoteSymbol) || !identifier.EndsWith(QuoteSymbol))
        {
            return identifier;
        }

        string withoutFirstSymbol = identifier[1..];

        return withoutFirstSymbol[..^1];
    }

    public virtual List<string> GetPreparedInsertExpressionValues(List<QueryFieldData> fieldData, IList<string?> values)
    {
        throw new NotImplementedException();
    }

    public string GetSortOrderPart(ConfigSortType sortType, ConfigSortType? nullSortType = null)
    {
        string sortOrderPart = sortType == ConfigSortType.Asc
            ? "Asc"
            : "Desc";

        // With no null sort given, the nulls part follows the main direction. The base nulls part
        // is empty, and TrimEnd drops the trailing space, so Asc gives just "Asc".
        string sortNullsPart = GetSortNullsPart(nullSortType ?? sortType);

        return (sortOrderPart + " " + sortNullsPart).TrimEnd();
    }

    /// <summary>
    /// When both types match, each column stays a quoted name. Otherwise each non-string side is
    /// cast to text with its own name as alias, so String against Numeric in the PostgreSQL builder
    /// renders the second as "b"::text followed by AS and "b".
    /// </summary>
    public virtual (string, string) GetCastToCommonTypeRepresentations(DataSetField field1, DataSetField field2)
    {
        string fieldAlias1 = Field(field1.ColumnAlias);
        string fieldAlias2 = Field(field2.ColumnAlias);

        if (field1.DataType != field2.DataType)
        {
            if (field1.DataType != DataSetFieldDataType.String)
                fieldAlias1 = CastToString(fieldAlias1, needAlias: true).ToString();

            if (field2.DataType != DataSetFieldDataType.String)
                fieldAlias2 = CastToString(fieldAlias2, needAlias: true).ToString();
        }

        return (fieldAlias1, fieldAlias2);
    }

    public string GetStatementWithAliasSelectField(string statement, string? alias)
    {
        if (!string.IsNullOrEmpty(statement))
        {
            // A non-empty statement gets SelectElementAlias appended, which throws on a missing
            // alias. An empty statement returns empty without checking the alias.
            return $"{statement} {SelectElementAlias(alias)}";
        }

        return string.Empty;
    }

    protected virtual string GetSortNullsPart(ConfigSortType sortType) => string.Empty;

    public string GetSelectElementForPivotTableCategory(string argument)
    {
        // Casts the argument to text and replaces null with a fixed marker literal, so null rows
        // form their own pivot category. This needs a dialect that implements CastToString.
        return $"COALESCE" +
               $"({CastToString(argument)}, " +
                                          $"\'NULL__d3fc09ce\')";
    }

    public virtual string GetUpperFunctionRepresentation(string input) => "UPPER(" + input + ")";
    public virtual string GetLowerFunctionRepresentation(string input) => "LOWER(" + input + ")";
    public virtual string GetLeftFunctionRepresentation(string input, string count) => $"LEFT({input}, {count})";
    public virtual string GetRightFunctionRepresentation(string input, string count) => $"RIGHT({input}, {count})";
    public virtual string GetSubstringFunctionRepresentation(string input, string start, string? length = null) => $"SUBSTRING({input}, {start}{(length != null ? ", " + length : string.Empty)})";
    public virtual string GetReplaceFunctionRepresentation(string input, string oldValue, string newValue) => $"REPLACE({input}, {oldValue}, {newValue})";
    protected virtual string GetLengthFunctionRepresentation(string input) => "LENGTH(" + input + ")";
    public virtual string GetConcatFunctionRepresentation(params string[] values) => "CONCAT(" + string.Join(", ", values) + ")";
    public virtual string GetReverseFunctionRepresentation(string input) => "REVERSE(" + input + ")";
    public virtual string GetUnicodeRepresentation(string input) => input;

    public virtual string GetUnionTransformation(UnionType? unionType)
    {
        // Only UnionType.all adds ALL; null or any other value gives a plain UNION, which removes
        // duplicate rows.
        string query = "UNION";

        if (unionType == UnionType.all)
        {
            query += " ALL";
        }

        return query;
    }

    public virtual string GetConcatQueryExpression(List<DataSetFieldViewModel> unsplitFields, DataSetTransformationViewModel transformation)
    {
        // Non-string columns are cast to text, and each pair is separated by the quoted delimiter.
        // For example, A and B with ',' give CONCAT("A", ',', "B"). A single field gives
        // CONCAT("A"), and an empty list makes Aggregate throw.
        string concatPartExpression = unsplitFields.Select(s => s.DataType != DataSetFieldDataType.String
                ? CastToString(QuoteIdentifier(s.ColumnAlias)).ToString()
                : QuoteIdentifier(s.ColumnAlias))
            .Aggregate((a, b) => $"{a}, {String(transformation.TransformationParams.Delimiter)}, {b}");

        return $"CONCAT({concatPartExpression})";
    }

    public virtual string GetIsNotNullPart(string input)
    {
        return input + " IS NOT NULL";
    }

    public virtual string GetFieldAliasPart(string fieldAlias)
    {
        return "AS " + QuoteIdentifier(fieldAlias);
    }

    public virtual string CreateSubquery(string query, string? alias)
    {
        if (!string.IsNullOrEmpty(query))
        {
            // The alias part comes from the virtual GetTableAliasPart, so a dialect can drop the
            // AS keyword, as the Oracle builder does.
            return $"({query}) {GetTableAliasPart(alias)}";
        }

        return string.Empty;
    }

    public virtual string GetTableAliasPart(string? alias)
    {
        ArgumentException.ThrowIfNullOrEmpty(alias);

        return $"AS {QuoteIdentifier(alias)}";
    }

    public virtual string QuoteIdentifier(string? identifier)
    {
        // A null identifier throws ArgumentNullException instead of being quoted.
        ArgumentNullException.ThrowIfNull(identifier);

        return QuoteName(identifier);
    }

    public virtual string GetSelectPart(List<string> selectArguments, bool useDistinct = false)
    {
        return $"SELECT {(useDistinct ? "DISTINCT" : "")} {string.Join(", ", selectArguments)}";
    }

    public virtual string GetCastedToNullableColumnName(string argument, DataSetFieldDataType type)
    {
        return argument;
    }

    #region IStringFunctionsExpressionProvider

    public virtual string StartTrimFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartLeftFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartRightFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartMidFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartLtrimFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartRtrimFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartUpperFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartLowerFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartCapitalizeFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string EndCapitalizeFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartLenFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartReplaceFunction()
    {
        throw new NotImplementedException();
    }

    public virtual string StartSubfieldFunction()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// These math helpers return only the opening of the call; the caller appends the arguments and
    /// the closing parenthesis.
    /// </summary>
    public virtual string StartMathFunctionAbs()
    {
        return "ABS(";
    }

    public virtual string StartMathFunctionCeil()
    {
        return "CEIL(";
    }

    public virtual string StartMathFunctionFloor()
    {
        return "FLOOR(";
    }

    public virtual string StartMathFunctionRound()
    {
        return "ROUND(";
    }

    public virtual string StartCoalesce()
    {
        return "COALESCE(";
    }

    public virtual string ConcatOperator()
    {
        return " || ";
    }

    public virtual string EndCoalesce(string value)
    {
        // An empty or null fallback becomes '' so the COALESCE call stays well formed;
        // EndCoalesce("0") gives ", 0)".
        return ", " + (string.IsNullOrEmpty(value) ? "''" : value) + ")";
    }

    protected virtual string OrIsNull()
    {
        throw new NotImplementedException();
    }

    protected virtual string AndIsNull()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// IfStart, IfThen, IfElse and IfEnd are concatenated in that order around the condition and
    /// the branch values, producing (CASE WHEN c THEN a ELSE b END).
    /// </summary>
    public virtual string IfStart()
    {
        return "(CASE WHEN ";
    }

    public virtual string IfThen()
    {
        return " THEN ";
    }

    public virtual string IfElse()
    {
        return " ELSE ";
    }
    public virtual string IfEnd()
    {
        return " END)";
    }

    public virtual Expr Length(Expr expr)
    {
        return Expr($"LENGTH({expr})");
    }

    public virtual Expr EscapeString(string input)
    {
        return Expr(input);
    }
    #endregion
}
