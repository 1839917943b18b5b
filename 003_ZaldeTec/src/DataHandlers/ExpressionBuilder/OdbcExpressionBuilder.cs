/*
 * Renders SQL fragments in ODBC escape syntax, wrapping scalar functions in {fn ...} so the driver
 * can map them to its own dialect, while the rest of query building is inherited from
 * SqlExpressionBuilder. Subclasses override only the pieces their database handles natively.
 * CastToString is virtual, so a subclass's cast override also changes the text GetIsNotNullPart
 * produces here.
 */
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public class OdbcExpressionBuilder : SqlExpressionBuilder
{
    public override string GetIsNotNullPart(string input)
    {
        // The marker is the unquoted input plus "__NULL", so "price" gives 'price__NULL'. IFNULL
        // replaces a null with this marker, so the inequality is false for null rows.
        string nullStr = String(UnquoteIdentifier(input) + "__NULL").ToString();

        return $"{{fn IFNULL({CastToString(input)}, {nullStr})}} <> {nullStr}";
    }

    public override Expr CastToString(string argument, bool needAlias = false)
    {
        var aliasPart = needAlias ? QueryConstructionHelper.AddWhiteSpaces("AS") + argument : string.Empty;

        return Expr($"{{fn CONVERT({argument}, SQL_WLONGVARCHAR)}}{aliasPart}");
    }

    public override string GetReplaceFunctionRepresentation(string input, string oldValue, string newValue)
    {
        return $"{{fn REPLACE({input}, {oldValue}, {newValue})}}";
    }

    public override string GetUpperFunctionRepresentation(string input)
    {
        return "{fn UCASE(" + input + ")}";
    }

    public override string GetLowerFunctionRepresentation(string input)
    {
        return "{fn LCASE(" + input + ")}";
    }

    protected override string GetLengthFunctionRepresentation(string input)
    {
        return "{fn LENGTH(" + input + ")}";
    }

    public override string GetSubstringFunctionRepresentation(string input, string start, string? length = null)
    {
        return $"{{fn SUBSTRING({input}, {start}{(length != null ? ", " + length : string.Empty)})}}";
    }

    public override string GetLeftFunctionRepresentation(string input, string count)
    {
        return $"{{fn LEFT({input}, {count})}}";
    }

    public override string GetRightFunctionRepresentation(string input, string count)
    {
        return $"{{fn RIGHT({input}, {count})}}";
    }

    /// <summary>
    /// The ODBC CONCAT escape takes exactly two strings, so only the first two values are passed
    /// and any later ones are dropped.
    /// </summary>
    public override string GetConcatFunctionRepresentation(params string[] values)
    {
        return "{fn CONCAT(" + string.Join(", ", values.Take(2)) + ")}";
    }

    public override Expr Position(string str, string substr)
    {
        return Expr($"{{fn POSITION({substr} IN {str})}}");
    }

    public override string GetReverseFunctionRepresentation(string input)
    {
        return "{fn REVERSE(" + input + ")}";
    }
}
