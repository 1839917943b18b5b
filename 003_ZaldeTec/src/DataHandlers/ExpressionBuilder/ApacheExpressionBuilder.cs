/*
 * Builds SQL fragments for an Apache-dialect source by overriding the shared SQL expression
 * builder. It quotes identifiers with backticks, casts to STRING, and maps substring, left, right
 * and position onto SUBSTR and INSTR.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public sealed class ApacheExpressionBuilder : SqlExpressionBuilder, IConvertableToString
{
    public override char QuoteSymbol => '`';

    public Expr ToString(Expr expr) => this.Expr($"{SQLKeyword.CAST}({expr} {SQLKeyword.AS} STRING)");

    public Expr Coalesce(Expr expr, Expr other) => this.Expr($"COALESCE({expr}, {other})");

    public Expr ConvertToString(Expr expr) => ToString(expr);

    public override string GetSubstringFunctionRepresentation(string input, string start, string? length = null) => $"SUBSTR({input}, {start}{(length is not null ? ", " + length : string.Empty)})";

    public override Expr Position(string str, string substr) => this.Expr($"INSTR({str}, {substr})");

    /// <summary>
    /// A negative start makes SUBSTR count from the end of the string, so a count of 3 yields the
    /// last three characters.
    /// </summary>
    public override string GetRightFunctionRepresentation(string input, string count) => $"SUBSTR({input}, -{count})";

    public override string GetLeftFunctionRepresentation(string input, string count) => $"SUBSTR({input}, 0, {count})";

    public override Expr CastToString(string argument, bool needAlias = false)
    {
        // With needAlias, the cast result is aliased back to the argument text itself, giving
        // CAST(x AS STRING) AS x.
        string alias = needAlias ? SQLKeyword.AS.AddWhiteSpaces() + argument : string.Empty;
        return this.Expr($"{SQLKeyword.CAST}({argument} {SQLKeyword.AS} STRING){alias}");
    }
}
