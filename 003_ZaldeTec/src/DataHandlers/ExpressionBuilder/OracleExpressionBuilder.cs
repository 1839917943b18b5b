/*
 * Adapts the generic builder to Oracle. Date and time values become TO_TIMESTAMP or TO_DATE calls
 * with explicit format masks, slicing maps to SUBSTR and INSTR, text casts use TO_NCHAR, and
 * case-insensitive LIKE lowers both sides. Table and subquery aliases are written without AS,
 * which Oracle rejects in that position. SubQuery reaches the same alias form through
 * CreateSubquery and the overridden GetTableAliasPart.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public sealed class OracleExpressionBuilder : SqlExpressionBuilder, ICaseInsensitiveLikeOperationProvider
{
    public override Expr DateTime(DateTime value)
    {
        // The .NET pattern and the Oracle mask must describe the same fields in the same order. HH
        // in .NET and HH24 in Oracle both mean a 24-hour clock.
        return ToTimestamp(String($"{value:yyyy-MM-dd HH:mm:ss}"), "YYYY-MM-DD HH24:MI:SS");
    }

    public override Expr Date(DateOnly value)
    {
        return ToDate(String($"{value:yyyy-MM-dd}"));
    }

    public override Expr Time(TimeOnly value)
    {
        return ToTimestamp(String($"{value:HH:mm:ss}"), "HH24:MI:SS");
    }

    public Expr ILike(Expr left, Expr right)
    {
        return Expr($"LOWER({left}) LIKE LOWER({right})");
    }

    public Expr NotILike(Expr left, Expr right)
    {
        return Expr($"LOWER({left}) NOT LIKE LOWER({right})");
    }

    private Expr ToTimestamp(Expr expr, string format)
    {
        return Expr($"TO_TIMESTAMP({expr}, '{format}')");
    }

    private Expr ToDate(Expr expr)
    {
        return Expr($"TO_DATE({expr}, 'YYYY-MM-DD')");
    }

    public Expr ToString(Expr expr)
    {
        return Expr($"TO_NCHAR({expr})");
    }

    public override string GetLeftFunctionRepresentation(string input, string count)
    {
        return $"SUBSTR({input}, 1, {count})";
    }

    public override string GetRightFunctionRepresentation(string input, string count)
    {
        // A negative start counts from the end of the string, so count 3 on 'abcdef' starts at 'd'
        // and returns 'def'.
        return $"SUBSTR({input}, -{count}, {count})";
    }

    public override Expr Position(string str, string substr)
    {
        return Expr($"INSTR({str}, {substr})");
    }

    public override string GetSubstringFunctionRepresentation(string input, string start, string? length = null)
    {
        return $"SUBSTR({input}, {start}{(length != null ? ", " + length : string.Empty)})";
    }

    public override Expr SubQueryAlias(string? alias)
    {
        ArgumentException.ThrowIfNullOrEmpty(alias);

        return Expr(Field(alias).ToString());
    }

    public override string GetConcatQueryExpression(List<DataSetFieldViewModel> unsplitFields,
        DataSetTransformationViewModel transformation)
    {
        // Non-string fields are cast with TO_NCHAR and all parts are joined with ||. For example,
        // string A and number B with delimiter '-' give ("A" || '-' || TO_NCHAR("B")). Aggregate
        // without a seed throws on an empty list.
        string concatPartExpression = unsplitFields.Select(s => s.DataType != DataSetFieldDataType.String
                ? CastToString(Field(s.ColumnAlias).ToString()).ToString()
                : Field(s.ColumnAlias).ToString()!)
            .Aggregate((a, b) => $"{a} || {String(transformation.TransformationParams.Delimiter)} || {b}");

        return $"({concatPartExpression})";
    }

    public override Expr CastToString(string argument, bool needAlias = false)
    {
        var aliasPart = needAlias ? QueryConstructionHelper.AddWhiteSpaces("AS") + argument : string.Empty;

        return Expr($"TO_NCHAR({argument}){aliasPart}");
    }

    public override string GetTableAliasPart(string? alias)
    {
        ArgumentException.ThrowIfNullOrEmpty(alias);

        return QuoteIdentifier(alias);
    }

    public override Expr SubQuery(string? query, string? alias)
    {
        return string.IsNullOrEmpty(query) ? Expr(string.Empty) : Expr(CreateSubquery(query, alias));
    }
}
