/*
 * Specialises the ODBC builder for SAP HANA by emitting native calls instead of {fn ...} escapes
 * for casting, replace, case change, length, substring, left and right. Casting uses TO_NVARCHAR.
 * Concatenation, POSITION, REVERSE and the IFNULL-based not-null test are still inherited in
 * escape form, and the not-null test now casts through TO_NVARCHAR.
 */
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public sealed class SapHanaOdbcExpressionBuilder : OdbcExpressionBuilder
{
    public override Expr CastToString(string argument, bool needAlias = false)
    {
        var aliasPart = needAlias ? QueryConstructionHelper.AddWhiteSpaces("AS") + argument : string.Empty;

        return Expr($"TO_NVARCHAR({argument}){aliasPart}");
    }

    public override string GetReplaceFunctionRepresentation(string input, string oldValue, string newValue)
    {
        return $"REPLACE({input}, {oldValue}, {newValue})";
    }

    public override string GetUpperFunctionRepresentation(string input)
    {
        return "UPPER(" + input + ")";
    }

    public override string GetLowerFunctionRepresentation(string input)
    {
        return "LOWER(" + input + ")";
    }

    protected override string GetLengthFunctionRepresentation(string input)
    {
        return "LENGTH(" + input + ")";
    }

    public override string GetSubstringFunctionRepresentation(string input, string start, string? length = null)
    {
        // Omitting length yields the two-argument form, which reads to the end of the string.
        return length != null ? $"SUBSTRING({input}, {start}, {length})" : $"SUBSTRING({input}, {start})";
    }

    public override string GetLeftFunctionRepresentation(string input, string count)
    {
        return $"LEFT({input}, {count})";
    }

    public override string GetRightFunctionRepresentation(string input, string count)
    {
        return $"RIGHT({input}, {count})";
    }
}
